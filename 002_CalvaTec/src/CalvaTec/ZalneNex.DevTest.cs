/*
 * Exercises PlanBuild's blueprint and plan-piece behaviour end to end through a coroutine,
 * reaching every PlanBuild and Jotunn member by reflection so that an absent member is reported by
 * name instead of throwing. Run first resolves all members, then records the build-mode setting,
 * the admin flag and the player's no-cost flag. It then registers a temporary blueprint and places
 * it through PlacementComponent with a test ghost put into the player's placement-ghost field.
 * Between steps it yields frames so spawned pieces exist, and it tells its own pieces from older
 * ones by a growing set of instance IDs. Results go to the caller's check callback. A finally
 * block destroys every spawned object and restores each recorded value, also when a step ends the
 * coroutine early with yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Behaviour checks for PlanBuild.
    /// 1. PlanBuild saves a test blueprint and reads it back. The blueprint holds a
    ///    woodwall and one pure-Architecture piece.
    /// 2. Placing it in planned mode gives plan pieces and no real pieces.
    /// 3. Use without materials leaves the plan a plan.
    /// 4. With all materials, Build replaces the plan with the real woodwall.
    /// 5. Direct build as admin gives free real pieces while the guard is off and is
    ///    refused while it is on.
    /// Afterwards every piece is removed, the settings are restored and the test
    /// blueprint is unregistered.
    /// </summary>
    internal static class PlanBuildTest
    {
        /// <summary>
        /// Private Player fields resolved once; either may be null, and Run reports that in its
        /// missing-member list before using them.
        /// </summary>
        static readonly FieldInfo f_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        static readonly FieldInfo f_noCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");

        // ---------------- small helpers ----------------

        // strip Unity's "(Clone)" suffix
        static string PrefabName(GameObject go)
        {
            // Example: "woodwall_planned(Clone)" becomes "woodwall_planned", and a name without
            // the suffix is only trimmed; a null object gives "".
            string n = go != null ? go.name : "";
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i < 0 ? n : n.Substring(0, i)).Trim();
        }

        /// <summary>
        /// Networked objects go through ZNetScene so the removal is synced, and this client takes
        /// ownership first so it is the owner asking for the destroy; objects without a valid
        /// ZNetView, such as plain local objects, fall back to Unity's Destroy.
        /// </summary>
        static void Kill(GameObject go)
        {
            if (go == null) return;
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                if (!nv.IsOwner()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            else UnityEngine.Object.Destroy(go);
        }

        static string F(float f) { return f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

        // pieces in the radius that are not in the known set
        static List<Piece> NewPieces(Vector3 at, float r, HashSet<int> old)
        {
            // Collects every piece in the radius, then keeps only non-null ones whose instance ID
            // is not in old; old itself is left unchanged, so callers add the IDs they want
            // ignored next time.
            List<Piece> all = new List<Piece>();
            List<Piece> r1 = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, r, all);
            foreach (var p in all) if (p != null && !old.Contains(p.GetInstanceID())) r1.Add(p);
            return r1;
        }

        // place with the test ghost standing in for the player's placement ghost
        static string Place(MethodInfo place, Component comp, Player p, Piece bpPiece, GameObject ghost)
        {
            // The player's own ghost is kept and put back in finally, so it is restored on success
            // and on failure alike.
            object old = f_ghost.GetValue(p);
            try
            {
                f_ghost.SetValue(p, ghost);
                // A failure inside the invoked method arrives wrapped by reflection, so the inner
                // exception's message is returned; null means the call did not throw.
                place.Invoke(comp, new object[] { p, bpPiece });
                return null;
            }
            catch (Exception e) { return (e.InnerException ?? e).Message; }
            finally { f_ghost.SetValue(p, old); }
        }

        // drop the test blueprint from the build menu's recent pieces
        static void RemoveRecent(string prefabName)
        {
            // Follows Hud, then m_buildUi, then m_recentPieceList, then m_recentBuildPieces; any
            // link that is missing or null ends the walk quietly, and List.Remove drops only the
            // first matching entry.
            if (Hud.instance == null) return;
            FieldInfo fBui = AccessTools.Field(typeof(Hud), "m_buildUi");
            object bui = fBui != null ? fBui.GetValue(Hud.instance) : null;
            FieldInfo fRpl = bui != null ? AccessTools.Field(bui.GetType(), "m_recentPieceList") : null;
            object rpl = fRpl != null ? fRpl.GetValue(bui) : null;
            FieldInfo fL = rpl != null ? AccessTools.Field(rpl.GetType(), "m_recentBuildPieces") : null;
            List<string> l = fL != null ? fL.GetValue(rpl) as List<string> : null;
            if (l != null) l.Remove(prefabName);
        }

        // ---------------- the test ----------------

        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            // An absent plugin counts as skipped, not failed, and the coroutine ends before
            // touching anything.
            if (!Chainloader.PluginInfos.ContainsKey("marcopogo.PlanBuild"))
            {
                skip("planbuild", "PlanBuild (marcopogo.PlanBuild) is not installed in this profile");
                yield break;
            }

            // Every later step needs the local player and these singletons, so a missing one fails
            // the setup check at once.
            Player pl = Player.m_localPlayer;
            if (pl == null || ZNetScene.instance == null || ZoneSystem.instance == null || ObjectDB.instance == null)
            { check("planbuild setup", false, "needs a loaded world with a player"); yield break; }

            // ---- contract check through reflection (a renamed member
            //      is named here instead of throwing out of an assert) ----
            Type tBlueprint = AccessTools.TypeByName("PlanBuild.Blueprints.Blueprint");
            // TypeByName gives null for an unknown type; each dependent lookup below is guarded,
            // so a missing type only adds names to the missing list.
            Type tBlueprintManager = AccessTools.TypeByName("PlanBuild.Blueprints.BlueprintManager");
            Type tPlacement = AccessTools.TypeByName("PlanBuild.Blueprints.Components.PlacementComponent");
            Type tPlanPiece = AccessTools.TypeByName("PlanBuild.Plans.PlanPiece");
            Type tPlanDB = AccessTools.TypeByName("PlanBuild.Plans.PlanDB");
            Type tConfig = AccessTools.TypeByName("PlanBuild.Config");
            Type tSync = AccessTools.TypeByName("Jotunn.Managers.SynchronizationManager");

            // Format and StandardInventory are nested types, looked up only when their outer type
            // was found.
            Type tFormat = tBlueprint != null ? AccessTools.Inner(tBlueprint, "Format") : null;
            Type tInventory = tPlanPiece != null ? AccessTools.Inner(tPlanPiece, "StandardInventory") : null;

            MethodInfo mFromArray = tBlueprint != null ? AccessTools.Method(tBlueprint, "FromArray") : null;
            MethodInfo mFromFile = tBlueprint != null ? AccessTools.Method(tBlueprint, "FromFile") : null;
            MethodInfo mToFile = tBlueprint != null ? AccessTools.Method(tBlueprint, "ToFile") : null;
            MethodInfo mCreatePiece = tBlueprint != null ? AccessTools.Method(tBlueprint, "CreatePiece") : null;
            MethodInfo mDestroyBp = tBlueprint != null ? AccessTools.Method(tBlueprint, "DestroyBlueprint") : null;
            PropertyInfo pPiecePrefab = tBlueprint != null ? AccessTools.Property(tBlueprint, "PiecePrefab") : null;
            FieldInfo fFileLocation = tBlueprint != null ? AccessTools.Field(tBlueprint, "FileLocation") : null;
            FieldInfo fPieceEntries = tBlueprint != null ? AccessTools.Field(tBlueprint, "PieceEntries") : null;
            FieldInfo fLocalBps = tBlueprintManager != null ? AccessTools.Field(tBlueprintManager, "LocalBlueprints") : null;

            // Taken from PlanBuildGuard rather than looked up here; a null result is reported
            // below together with a missing PlacementComponent type.
            MethodInfo mPlace = PlanBuildGuard.PlaceMethod();

            FieldInfo fOriginal = tPlanPiece != null ? AccessTools.Field(tPlanPiece, "originalPiece") : null;
            MethodInfo mHasAll = tPlanPiece != null ? AccessTools.Method(tPlanPiece, "HasAllResources") : null;
            MethodInfo mAddAll = tPlanPiece != null ? AccessTools.Method(tPlanPiece, "AddAllMaterials") : null;
            // Build and Interact are resolved by exact parameter types, so a changed signature
            // shows up as missing instead of matching another overload.
            MethodInfo mBuild = tPlanPiece != null ? AccessTools.Method(tPlanPiece, "Build", new Type[] { typeof(long) }) : null;
            MethodInfo mInteract = tPlanPiece != null ? AccessTools.Method(tPlanPiece, "Interact", new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) }) : null;

            PropertyInfo pDbInstance = tPlanDB != null ? AccessTools.Property(tPlanDB, "Instance") : null;
            FieldInfo fMap = tPlanDB != null ? AccessTools.Field(tPlanDB, "OriginalToPlanMap") : null;
            FieldInfo fBuildMode = tConfig != null ? AccessTools.Field(tConfig, "DefaultBuildModeConfig") : null;

            PropertyInfo pSync = tSync != null ? AccessTools.Property(tSync, "Instance") : null;
            PropertyInfo pIsAdmin = tSync != null ? AccessTools.Property(tSync, "PlayerIsAdmin") : null;

            // Every absent member is collected before failing, so one check names all of them at
            // once.
            List<string> missing = new List<string>();
            if (mFromArray == null) missing.Add("Blueprint.FromArray");
            if (mFromFile == null) missing.Add("Blueprint.FromFile");
            if (mToFile == null) missing.Add("Blueprint.ToFile");
            if (mCreatePiece == null) missing.Add("Blueprint.CreatePiece");
            if (mDestroyBp == null) missing.Add("Blueprint.DestroyBlueprint");
            if (pPiecePrefab == null) missing.Add("Blueprint.PiecePrefab");
            if (fFileLocation == null) missing.Add("Blueprint.FileLocation");
            if (fPieceEntries == null) missing.Add("Blueprint.PieceEntries");
            if (tFormat == null) missing.Add("Blueprint.Format");
            if (fLocalBps == null) missing.Add("BlueprintManager.LocalBlueprints");
            if (tPlacement == null || mPlace == null) missing.Add("PlacementComponent.PlaceBlueprint");
            if (fOriginal == null) missing.Add("PlanPiece.originalPiece");
            if (mHasAll == null) missing.Add("PlanPiece.HasAllResources");
            if (mAddAll == null) missing.Add("PlanPiece.AddAllMaterials");
            if (mBuild == null) missing.Add("PlanPiece.Build");
            if (mInteract == null) missing.Add("PlanPiece.Interact");
            if (tInventory == null) missing.Add("PlanPiece.StandardInventory");
            if (pDbInstance == null || fMap == null) missing.Add("PlanDB.OriginalToPlanMap");
            if (fBuildMode == null) missing.Add("Config.DefaultBuildModeConfig");
            if (pSync == null || pIsAdmin == null) missing.Add("Jotunn SynchronizationManager.PlayerIsAdmin");
            if (f_ghost == null) missing.Add("Player.m_placementGhost");
            if (f_noCost == null) missing.Add("Player.m_noPlacementCost");
            // The failure ends the run before any state is changed, so the finally block is not
            // involved yet.
            if (missing.Count > 0)
            { check("planbuild api", false, "PlanBuild / Jotunn members missing (was written against PlanBuild 0.20.0): " + string.Join(", ", missing.ToArray())); yield break; }

            // ---- target prefabs ----
            // the woodwall to plan over and an Architecture piece PlanBuild has a plan
            // for, preferring wood_beam_67_dh
            IDictionary plans0 = fMap.GetValue(pDbInstance.GetValue(null, null)) as IDictionary;
            // plans0 is keyed by prefab name; Contains asks whether PlanBuild has a plan for that
            // prefab.
            string archPrefab = null;
            // The candidate Architecture prefabs come from this call's list; the preferred beam is
            // used only if it is both listed and plannable.
            List<string> archPrefabs = PrireTo.ModSplit.FamilyNames("zalnenex.architecture");
            if (archPrefabs.Contains("wood_beam_67_dh") && plans0 != null && plans0.Contains("wood_beam_67_dh"))
                archPrefab = "wood_beam_67_dh";
            if (archPrefab == null && plans0 != null)
                foreach (string cand in archPrefabs)
                    if (plans0.Contains(cand) && ZNetScene.instance.GetPrefab(cand) != null) { archPrefab = cand; break; }
            // Without a woodwall plan or any plannable Architecture prefab, the blueprint could
            // not be built, so the run stops with counts that show which part is missing.
            if (plans0 == null || !plans0.Contains("woodwall") || archPrefab == null)
            {
                check("planbuild setup: PlanBuild has plans for woodwall and a ZalneNex Architecture piece", false,
                    "plans known " + (plans0 != null ? plans0.Count.ToString() : "0")
                    + ", woodwall " + (plans0 != null && plans0.Contains("woodwall"))
                    + ", ZalneNex Architecture piece " + (archPrefab ?? "none") + " (of " + archPrefabs.Count + " Architecture prefabs)");
                yield break;
            }
            log("planbuild: pieces woodwall + " + archPrefab + " (ZalneNex Architecture); PlanBuild knows " + plans0.Count + " plannable pieces");

            // ---- PlanBuild configuration and admin state: saved ----
            ConfigEntryBase buildModeCfg = fBuildMode.GetValue(null) as ConfigEntryBase;
            // These values are captured before the try block so that finally can put them back.
            object buildModeSaved = buildModeCfg != null ? buildModeCfg.BoxedValue : null;
            bool cfgSaveOnSet = buildModeCfg != null && buildModeCfg.ConfigFile != null && buildModeCfg.ConfigFile.SaveOnConfigSet;

            object syncMgr = pSync.GetValue(null, null);
            // With no sync manager the recorded admin flag is false; that case fails the setup
            // check before the flag is ever set.
            bool adminSaved = syncMgr != null && (bool)pIsAdmin.GetValue(syncMgr, null);
            // Passing true also returns a non-public setter.
            MethodInfo adminSetter = pIsAdmin.GetSetMethod(true);

            // Recorded so the Use step can force costs on and cleanup can restore the player's own
            // setting.
            bool noCostSaved = (bool)f_noCost.GetValue(pl);

            // mine holds every object the test spawned; finally destroys all of them.
            List<GameObject> mine = new List<GameObject>();
            GameObject ghost = null;
            object bpManual = null;
            // The timestamp makes the key differ between runs that start in different seconds, so
            // an earlier test blueprint is not overwritten.
            string tempKey = "ZalneNexAutoTest_planbuild_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            IDictionary localBps = fLocalBps.GetValue(null) as IDictionary;
            string createdFile = null;

            try
            {
                // A yield break inside this try still runs finally, which restores only what it
                // finds non-null.
                if (buildModeCfg == null || syncMgr == null || localBps == null)
                { check("planbuild setup", false, "PlanBuild build-mode setting, Jotunn sync manager or the blueprint list is null"); yield break; }

                // the build mode is switched during the test; keep PlanBuild from
                // saving its config file on every change
                if (buildModeCfg.ConfigFile != null) buildModeCfg.ConfigFile.SaveOnConfigSet = false;
                // Enum.Parse throws if PlanBuild's build-mode enum lacks these names; the
                // exception leaves the coroutine, but finally still runs.
                object modePlanned = Enum.Parse(buildModeCfg.SettingType, "Planned");
                object modeDirect = Enum.Parse(buildModeCfg.SettingType, "Direct");

                // ---- register a test blueprint ----
                string[] bpLines = new string[]
                {
                    "#Name:ZalneNex AutoTest planbuild",
                    "#Creator:ZalneNex AutoTest",
                    "#Category:Blueprints",
                    "#Pieces",
                    "woodwall;Building;-2;0;0;0;0;0;1;\"\";1;1;1",
                    archPrefab + ";Building;2;0;0;0;0;0;1;\"\";1;1;1"
                };
                // FromArray builds the blueprint in memory under tempKey; the file path is read
                // from the object it returns.
                object enumFormat = Enum.Parse(tFormat, "Blueprint");
                object bp = mFromArray.Invoke(null, new object[] { tempKey, bpLines, enumFormat });
                createdFile = fFileLocation.GetValue(bp) as string;

                // ---- save it through PlanBuild and read it back ----
                string loc = !string.IsNullOrEmpty(createdFile) ? Path.GetDirectoryName(createdFile) : null;
                // The blueprint's folder may not exist yet on a fresh profile, so it is created
                // before ToFile writes there.
                if (!string.IsNullOrEmpty(loc) && !Directory.Exists(loc)) Directory.CreateDirectory(loc);
                // File.Exists is checked only when ToFile reported success, and both must hold for
                // the read-back.
                bool saved = (bool)mToFile.Invoke(bp, null) && File.Exists(createdFile);
                bpManual = saved ? mFromFile.Invoke(null, new object[] { createdFile }) : null;
                Array entries = bpManual != null ? fPieceEntries.GetValue(bpManual) as Array : null;
                List<string> names = new List<string>();
                // Each entry's name comes from a reflected field; "?" marks an entry without one,
                // which makes the name checks fail.
                if (entries != null) foreach (var e in entries) { FieldInfo fn = AccessTools.Field(e.GetType(), "name"); names.Add(fn != null ? fn.GetValue(e) as string : "?"); }
                // Exactly two entries, with both prefab names present, prove the round trip kept
                // the contents.
                bool parsedBack = entries != null && entries.Length == 2 && names.Contains("woodwall") && names.Contains(archPrefab);
                check("planbuild blueprint saved by PlanBuild (ToFile) and read back (FromFile) with both pieces",
                    parsedBack,
                    "file " + createdFile + " saved " + saved + ", read back " + (entries != null ? entries.Length.ToString() : "0") + " pieces [" +
                    string.Join(", ", names.ToArray()) + "]");
                // Placement needs the read-back blueprint, so a failed round trip stops here.
                if (!parsedBack) yield break;

                // ---- register it with PlanBuild ----
                localBps[tempKey] = bpManual;
                // CreatePiece must run before PiecePrefab is read; the placement component is
                // taken from the piece it makes.
                mCreatePiece.Invoke(bpManual, null);
                Piece bpPiece = pPiecePrefab.GetValue(bpManual, null) as Piece;
                Component bpComp = bpPiece != null ? bpPiece.GetComponent(tPlacement) : null;
                if (bpPiece == null || bpComp == null)
                { check("planbuild setup: blueprint piece registered", false, "CreatePiece gave no piece / PlacementComponent"); yield break; }

                // ---- a ghost in front of the player; the blueprint is never selected ----
                Vector3 fwd = pl.transform.forward; fwd.y = 0f;
                // Example: looking almost straight up gives a forward of about (0, 0.995, 0.0998);
                // flattened, its squared length is about 0.00996, under 0.01, so world forward is
                // used instead.
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();
                // The probe is 8 units ahead on the ground; all later searches around it use a
                // 6-unit radius.
                Vector3 probe = pl.transform.position + fwd * 8f;
                probe.y = ZoneSystem.instance.GetGroundHeight(probe);
                // An empty object is enough because Place only needs a position and rotation to
                // read from the ghost field.
                ghost = new GameObject("EvbeZaTestGhost");
                ghost.transform.position = probe;
                ghost.transform.rotation = Quaternion.LookRotation(fwd);

                // nearby pre-existing pieces must not be counted as the test's own
                HashSet<int> old = new HashSet<int>();
                {
                    // Pieces already near the probe are recorded so NewPieces never counts or
                    // destroys them.
                    List<Piece> nearBefore = new List<Piece>();
                    Piece.GetAllPiecesInRadius(probe, 6f, nearBefore);
                    foreach (var p in nearBefore) if (p != null) old.Add(p.GetInstanceID());
                }

                // planned build mode, as admin
                adminSetter.Invoke(syncMgr, new object[] { true });
                // Admin is switched on first so the planned placement runs with the same rights as
                // the direct-build step later.
                buildModeCfg.BoxedValue = modePlanned;

                // ==================== 1. planned place ========================
                PlanBuildGuard.TestNoFree = 1;       // safety net, see PlanBuildGuard
                // TestNoFree is the state shared with PlanBuildGuard; it is set to 1 here, 0 and 1
                // in the direct-build step, and -1 in finally.
                string err = Place(mPlace, bpComp, pl, bpPiece, ghost);

                // Spawned pieces are looked for only after a frame has passed.
                yield return null;

                // Every new piece goes into mine so cleanup removes it even when a check fails.
                List<Piece> made = NewPieces(probe, 6f, old);
                int planCount = 0, realCount = 0;
                Component woodPlan = null;
                foreach (var p in made)
                {
                    mine.Add(p.gameObject);
                    Component isPlan = p.GetComponent(tPlanPiece);
                    // The woodwall's plan is identified by the "woodwall_planned" prefab name; any
                    // piece without a PlanPiece component counts as real.
                    if (isPlan != null) { planCount++; if (PrefabName(p.gameObject) == "woodwall_planned") woodPlan = isPlan; }
                    else realCount++;
                }
                foreach (var p in made) old.Add(p.GetInstanceID());   // later checks count anew

                check("planbuild planned placement (guard on): 2 plan pieces, no real piece",
                    err == null && planCount == 2 && realCount == 0 && woodPlan != null,
                    "error " + (err ?? "none") + ", plan pieces " + planCount + ", real pieces " + realCount + ", woodwall plan " + (woodPlan != null));
                // The later steps all act on the woodwall plan, so without it the test stops.
                if (woodPlan == null) yield break;

                // The plan's position is kept because the plan object is gone after Build.
                Piece original = fOriginal.GetValue(woodPlan) as Piece;
                Vector3 planPos = woodPlan.transform.position;

                // ==================== 2. Use with missing materials ============
                Dictionary<string, int> invBefore = new Dictionary<string, int>();
                // Counts are taken by shared item name and keyed by the item prefab name, which is
                // what AddItem needs for the refill below.
                if (original != null)
                    foreach (var req in original.m_resources)
                        if (req != null && req.m_resItem != null)
                            invBefore[req.m_resItem.gameObject.name] = pl.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);

                // With placement cost off the Use could succeed without materials, so costs are
                // forced on for this step.
                f_noCost.SetValue(pl, false);

                // Read before Interact; the check expects false, so this step must fail first to
                // prove that materials matter.
                bool hadAll = (bool)mHasAll.Invoke(woodPlan, null);
                mInteract.Invoke(woodPlan, new object[] { pl, false, false });
                yield return null;

                // Unity's overloaded == makes a destroyed object compare equal to null, so
                // planStill is false if the Use turned the plan into something else.
                bool planStill = woodPlan != null && woodPlan.gameObject != null;
                List<Piece> afterUse = NewPieces(probe, 6f, old);
                foreach (var p in afterUse) mine.Add(p.gameObject);

                // give back whatever the Use took from the player
                foreach (var kv in invBefore)
                {
                    // If the item prefab is not found, have equals the recorded count and nothing
                    // is added back.
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                    ItemDrop idrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    int have = idrop != null ? pl.GetInventory().CountItems(idrop.m_itemData.m_shared.m_name) : kv.Value;
                    // Example: 10 wood before, 6 after the Use, so 4 are added; a count at or
                    // above the recorded one adds nothing.
                    if (have < kv.Value) pl.GetInventory().AddItem(kv.Key, kv.Value - have, 1, 0, 0, "", false, false);
                }

                // Passing needs no materials beforehand, the plan still present and no new piece
                // near the probe.
                check("planbuild without materials: Use leaves the plan a plan (fail-first)",
                    !hadAll && planStill && afterUse.Count == 0,
                    "had all materials before " + hadAll + ", still a plan " + planStill + ", new pieces " + afterUse.Count);

                // ==================== 3. Use with all materials ================
                Inventory store = new Inventory("EvbeZaTest", null, 8, 4);
                // A separate 8 by 4 inventory gets exactly the recipe amounts; requirements with
                // zero or negative amounts are skipped.
                if (original != null)
                    foreach (var req in original.m_resources)
                        if (req != null && req.m_resItem != null && req.m_amount > 0)
                            store.AddItem(req.m_resItem.gameObject.name, req.m_amount, 1, 0, 0, "", false, false);
                // Counted as stacks; the check later expects this inventory to be empty.
                int storedCount = store.NrOfItems();

                // Non-public constructors are allowed as well, and the wrapper is built around the
                // test inventory, not the player's.
                object stdInv = Activator.CreateInstance(tInventory, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { store }, null);
                // Order matters: materials are added, then completeness is read, then Build is
                // called with the player's ID.
                mAddAll.Invoke(woodPlan, new object[] { stdInv });
                bool allNow = (bool)mHasAll.Invoke(woodPlan, null);
                mBuild.Invoke(woodPlan, new object[] { pl.GetPlayerID() });
                // Two frames pass so the plan's removal and the real piece's spawn are both done
                // before checking.
                yield return null; yield return null;

                // True only once Unity has destroyed the plan's object.
                bool planGone = woodPlan == null;

                // the real piece sits on the plan's own transform
                Piece realWood = null;
                // A small radius around the plan's old position finds the piece that replaced it.
                List<Piece> afterBuild = NewPieces(planPos, 0.75f, old);
                foreach (var p in afterBuild)
                {
                    mine.Add(p.gameObject);
                    // Only a non-plan piece named "woodwall" counts as the built result.
                    if (p.GetComponent(tPlanPiece) == null && PrefabName(p.gameObject) == "woodwall") realWood = p;
                }
                foreach (var p in afterBuild) old.Add(p.GetInstanceID());

                // An empty test inventory afterwards shows that AddAllMaterials took every stack.
                check("planbuild with materials: AddAllMaterials + Build turns the plan into the real woodwall",
                    storedCount > 0 && allNow && planGone && realWood != null && store.NrOfItems() == 0,
                    "materials given " + storedCount + " stacks, all in " + allNow + ", left over " + store.NrOfItems() +
                    ", plan gone " + planGone + ", real woodwall " + (realWood != null));

                // ==================== 4. direct build as admin: both directions ====
                // without the guard the admin gets free real pieces; with the guard
                // the same placement has to be refused
                bool adminNow = (bool)pIsAdmin.GetValue(syncMgr, null);
                // The admin flag is read back before this step so the check shows whether the
                // setter took effect.
                buildModeCfg.BoxedValue = modeDirect;

                // With the guard off, the check expects two real pieces from the direct placement.
                PlanBuildGuard.TestNoFree = 0;       // measure what unpatched code does
                string directErr = Place(mPlace, bpComp, pl, bpPiece, ghost);
                yield return null;

                // These pieces are added to old so the guarded placement counts only its own, and
                // to mine in case the immediate destroy fails.
                List<Piece> directPieces = NewPieces(probe, 6f, old);
                int directReal = 0;
                foreach (var p in directPieces) { mine.Add(p.gameObject); if (p.GetComponent(tPlanPiece) == null) directReal++; old.Add(p.GetInstanceID()); }
                // They are removed at once so the next placement starts from the same ground.
                foreach (var p in directPieces) Kill(p.gameObject);
                yield return null;

                PlanBuildGuard.TestNoFree = 1;       // the same place, now with the guard on
                // The guard's counter is read before the second placement; a rise of exactly one
                // means this call was refused.
                int refusedBefore = PlanBuildGuard.Refused;
                string guardErr = Place(mPlace, bpComp, pl, bpPiece, ghost);
                yield return null;

                List<Piece> guardPieces = NewPieces(probe, 6f, old);
                foreach (var p in guardPieces) mine.Add(p.gameObject);

                // guardErr must be null, so the refusal must not surface as an exception from
                // PlaceBlueprint.
                check("planbuild direct build as admin: guard off -> free real pieces (fail-first), guard on -> refused",
                    adminNow && directErr == null && directReal == 2 && guardErr == null &&
                        guardPieces.Count == 0 && PlanBuildGuard.Refused == refusedBefore + 1,
                    "admin " + adminNow + "; guard off: real pieces " + directReal + " (want 2), error " + (directErr ?? "none") +
                    "; guard on: new pieces " + guardPieces.Count + " (want 0), refusals +" + (PlanBuildGuard.Refused - refusedBefore) +
                    " (want 1; 0 = the guard patch is not registered: Safe(h, typeof(PlacementComponent_PlaceBlueprint_PlanBuildGuard))), error " + (guardErr ?? "none"));
            }
            finally
            {
                // -1 is written in every case, including early exits.
                PlanBuildGuard.TestNoFree = -1;
                // Each destroy is wrapped on its own, so one failure, such as an object already
                // destroyed, does not stop the rest.
                foreach (var go in mine) { try { Kill(go); } catch { } }
                // The ghost has no ZNetView, so Unity's Destroy is enough.
                if (ghost != null) UnityEngine.Object.Destroy(ghost);
                // The build mode is put back while saving on change is still off, so this restore
                // does not write PlanBuild's config file either.
                try { if (buildModeCfg != null && buildModeSaved != null) buildModeCfg.BoxedValue = buildModeSaved; } catch (Exception e) { log("planbuild cleanup (build mode): " + e.Message); }
                try { if (buildModeCfg != null && buildModeCfg.ConfigFile != null) buildModeCfg.ConfigFile.SaveOnConfigSet = cfgSaveOnSet; } catch { }
                // The admin flag is restored through the same setter that changed it.
                try { if (syncMgr != null && adminSetter != null) adminSetter.Invoke(syncMgr, new object[] { adminSaved }); } catch (Exception e) { log("planbuild cleanup (admin flag): " + e.Message); }
                try { if (pl != null && f_noCost != null) f_noCost.SetValue(pl, noCostSaved); } catch { }

                // the test blueprint file is moved aside, not deleted, so PlanBuild no
                // longer lists it
                try
                {
                    // Moving the file aside keeps the blueprint's contents on disk while taking it
                    // off its original path.
                    if (!string.IsNullOrEmpty(createdFile) && File.Exists(createdFile))
                    {
                        string stale = createdFile + ".zalnenex-autotest-moved.txt";
                        // If an earlier run already left a file with that name, the tick count
                        // makes the new name distinct.
                        if (File.Exists(stale)) stale = createdFile + "." + DateTime.Now.Ticks + ".zalnenex-autotest-moved.txt";
                        File.Move(createdFile, stale);
                        log("planbuild: test blueprint moved aside to " + stale);
                    }
                }
                catch (Exception e) { log("planbuild cleanup (blueprint file): " + e.Message); }
                // The blueprint is unregistered only when its file is no longer at its path, that
                // is after the move or when it was never written.
                try
                {
                    // keep the per-prefab plans: only unregister our fresh blueprint
                    if (bpManual != null && mDestroyBp != null && (string.IsNullOrEmpty(createdFile) || !File.Exists(createdFile)))
                        mDestroyBp.Invoke(bpManual, null);
                }
                catch (Exception e) { log("planbuild cleanup (unregister): " + e.Message); }
                // The key is removed directly as well, in case it is still in the LocalBlueprints
                // dictionary.
                try { if (localBps != null && localBps.Contains(tempKey)) localBps.Remove(tempKey); } catch { }
                // The build menu lists the blueprint under "piece_blueprint:" plus its key, so
                // that entry is removed from the recent pieces.
                try { RemoveRecent("piece_blueprint:" + tempKey); } catch { }
            }
        }
    }
}
