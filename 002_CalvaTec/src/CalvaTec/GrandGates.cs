/*
 * Makes enlarged, registered copies of two existing gate prefabs and keeps them in step with their
 * sources. A ZNetScene.Awake postfix calls Register, which builds each clone once under a hidden
 * holder and adds it to the scene's prefab list and name table. ObjectDB rebuilds and local-player
 * spawns call Again, which re-registers when anything is stale and otherwise refreshes and
 * re-syncs the build menus. A Piece Balance postfix calls Recount, so scaled health and cost are
 * recomputed after balance values change. Each GrandSpec carries its gate's state between these
 * passes: clone, scene, failure flags and last logged notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Two grand gates: "Grand FineWood Gate" = BFP_HeavyGate scaled x1.5,
    // health x2.25 and cost x2.25 rounded up, and its wood twin
    // BFP_HeavyGate_wood_grand_dh made the same way from BFP_HeavyGate_wood_dh.
    // GateRebuild.Apply reshapes the scaled copy; if it fails the uniform x1.5
    // scale is kept. Each clone sits on its source's build menu right after it.
    internal sealed class GrandSpec
    {
        internal readonly string Name;
        internal readonly string DisplayName;
        internal readonly string Source;
        /// <summary>
        /// Built once by Build and reused across scenes; stays null when the build failed or the
        /// source never appeared.
        /// </summary>
        internal GameObject Clone;
        /// <summary>
        /// The scene the clone was last registered in, or the scene in which the source was last
        /// found missing; RegisterOne compares it with the incoming scene to decide whether to
        /// re-register and whether to warn again.
        /// </summary>
        internal ZNetScene Scene;
        /// <summary>
        /// Set once a build attempt fails, so later passes do not retry the build.
        /// </summary>
        internal bool BuildFailed;
        internal bool Missing;
        /// <summary>
        /// The last logged cost and health notes; a note is logged again only when its text
        /// changes.
        /// </summary>
        internal string LastCost;
        internal string LastHealth;
        /// <summary>
        /// Outcome text of GateRebuild.Apply, written by Build and included in its log line.
        /// </summary>
        internal string Rebuild = "not built";

        internal GrandSpec(string name, string display, string source)
        {
            Name = name;
            DisplayName = display;
            Source = source;
        }
    }

    internal static class GrandGates
    {
        /// <summary>
        /// Linear scale for all three axes; AreaScale is its square (1.5 x 1.5 = 2.25), used for
        /// health and cost.
        /// </summary>
        internal const float Scale = 1.5f;
        internal const float AreaScale = 2.25f;
        internal const string FineName = "BFP_HeavyGate_grand_dh";
        internal const string WoodName = "BFP_HeavyGate_wood_grand_dh";
        /// <summary>
        /// Inactive, scene-persistent parent for the clones, created on the first Build.
        /// </summary>
        private static GameObject s_holder;
        private static bool s_loggedHammer;
        private static string s_lastMenu;
        /// <summary>
        /// Found by reflection and may be null, in which case RegisterOne only updates the scene's
        /// prefab list.
        /// </summary>
        private static readonly FieldInfo s_named =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo s_updateList =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        internal static readonly GrandSpec[] Specs =
        {
            new GrandSpec(FineName, "Grand FineWood Gate", "BFP_HeavyGate"),
            new GrandSpec(WoodName, "Grand Wood Gate", "BFP_HeavyGate_wood_dh")
        };

        /// <summary>
        /// When true, SyncHammer takes the clones off the menus just as if Enabled were false.
        /// </summary>
        internal static bool Bypass;

        internal static bool Enabled
        {
            // Reads the "grand_gates" flag in the "pieces" section, defaulting to true.
            get { return BalanceExtra.Flag("pieces", "grand_gates", true); }
        }

        /// <summary>
        /// Linear lookup by prefab name; returns null for any name not in Specs.
        /// </summary>
        internal static GrandSpec Spec(string name)
        {
            foreach (GrandSpec s in Specs)
            {
                if (s.Name == name)
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the fine clone only while it sits directly after fineGate in t; for example,
        /// gate at index 4 and clone at 5 returns the clone, while a clone at 7 or absent returns
        /// null.
        /// </summary>
        internal static GameObject FineCloneOn(PieceTable t, GameObject fineGate)
        {
            GrandSpec s = Spec(FineName);
            if (s == null || s.Clone == null || t == null || fineGate == null)
            {
                return null;
            }
            if (t.m_pieces.IndexOf(s.Clone) != t.m_pieces.IndexOf(fineGate) + 1)
            {
                return null;
            }
            return s.Clone;
        }

        internal static void Register(ZNetScene scene)
        {
            if (scene == null)
            {
                return;
            }
            foreach (GrandSpec s in Specs)
            {
                try
                {
                    RegisterOne(scene, s);
                }
                catch (Exception e)
                {
                    // Caught per gate, so one failing gate does not stop the other.
                    QualityOfLifePlugin.Log.LogWarning("Grand gates: " + s.Name
                        + " could not be registered: " + e);
                }
            }
            SyncHammer();
        }

        /// <summary>
        /// Registers one gate in scene: builds the clone if needed, adds it to the scene when it is
        /// not there yet, then refreshes its health, cost and looks.
        /// </summary>
        private static void RegisterOne(ZNetScene scene, GrandSpec s)
        {
            GameObject src = scene.GetPrefab(s.Source);
            if (src == null)
            {
                // The source-missing warning is written only once per scene, because Missing and
                // Scene record that it was already reported.
                if (!s.Missing || s.Scene != scene)
                {
                    QualityOfLifePlugin.Log.LogWarning("Grand gates: " + s.Source
                        + " is NOT in this scene (FineWood Build Pieces missing,"
                        + " or the Heavy Wood Gate not built) - no "
                        + s.DisplayName + " until it is.");
                }
                s.Missing = true;
                s.Scene = scene;
                return;
            }
            s.Missing = false;
            // BuildFailed stops a failed clone from being rebuilt on every pass.
            if (s.Clone == null && !s.BuildFailed)
            {
                Build(s, src);
            }
            if (s.Clone == null)
            {
                return;
            }
            // Re-registers whenever the scene differs from the recorded one or has lost the clone
            // from its prefab list.
            if (s.Scene != scene || !scene.m_prefabs.Contains(s.Clone))
            {
                Dictionary<int, GameObject> named = s_named != null
                    ? s_named.GetValue(scene) as Dictionary<int, GameObject>
                    : null;
                int hash = s.Name.GetStableHashCode();
                GameObject existing;
                // A different object already filed under the same stable hash belongs to another
                // registration, so it is left in place and this clone is not registered in this
                // scene.
                if (named != null && named.TryGetValue(hash, out existing)
                    && existing != null && existing != s.Clone)
                {
                    QualityOfLifePlugin.Log.LogWarning("Grand gates: another mod"
                        + " already has a prefab called " + s.Name + " - left alone.");
                    return;
                }
                if (named != null)
                {
                    // The hash entry and the prefab-list entry are both written, so the clone can
                    // be found by name and is also present in the list.
                    named[hash] = s.Clone;
                }
                if (!scene.m_prefabs.Contains(s.Clone))
                {
                    scene.m_prefabs.Add(s.Clone);
                }
                s.Scene = scene;
            }
            Refresh(s, src);
        }

        /// <summary>
        /// Clones src into a scaled copy; any exception marks the spec as failed and leaves Clone
        /// null.
        /// </summary>
        private static void Build(GrandSpec s, GameObject src)
        {
            try
            {
                // Instantiating under an inactive parent keeps the clone inactive, so its
                // components do not run Awake as a live object, and DontDestroyOnLoad keeps it
                // across scene loads.
                if (s_holder == null)
                {
                    s_holder = new GameObject("ZalneNex_GrandGates");
                    s_holder.SetActive(false);
                    GameObject.DontDestroyOnLoad(s_holder);
                }
                // These components are required because later steps change the Piece and door
                // names without null checks, and Refresh reads WearNTear.
                if (src.GetComponent<Piece>() == null
                    || src.GetComponent<WearNTear>() == null
                    || src.GetComponentInChildren<Door>(true) == null)
                {
                    s.BuildFailed = true;
                    QualityOfLifePlugin.Log.LogWarning("Grand gates: " + s.Source
                        + " has no Piece / WearNTear / Door - " + s.Name + " not built.");
                    return;
                }
                GameObject go = GameObject.Instantiate(src, s_holder.transform);
                go.name = s.Name;
                // For example, a source scale of (1, 1, 1) gives (1.5, 1.5, 1.5); this stays in
                // place whenever the rebuild below throws.
                go.transform.localScale = src.transform.localScale * Scale;
                try
                {
                    s.Rebuild = GateRebuild.Apply(go);
                }
                catch (Exception e)
                {
                    s.Rebuild = "FAILED (" + e.Message + ") - uniform x1.5 kept";
                    QualityOfLifePlugin.Log.LogWarning("Grand gates: " + s.Name
                        + " rebuild failed: " + e);
                }
                QualityOfLifePlugin.Log.LogInfo("Grand gates: " + s.Name
                    + " rebuild: " + s.Rebuild);
                ZNetView view = go.GetComponent<ZNetView>();
                // A source that syncs its initial scale through its ZDO only triggers a warning
                // here; the clone is still built.
                if (view != null && view.m_syncInitialScale)
                {
                    QualityOfLifePlugin.Log.LogWarning("Grand gates: " + s.Source
                        + " syncs its scale through its ZDO - placed " + s.DisplayName
                        + "s keep the scale they were placed with.");
                }
                Piece piece = go.GetComponent<Piece>();
                piece.m_name = s.DisplayName;
                piece.m_description = "";
                // Sets this usage flag bit on the clone; Refresh sets it again on every pass.
                piece.m_usage |= (Piece.UsageTagFlags)262144;
                // Includes inactive children, so every door part on the clone shows the clone's
                // display name.
                foreach (Door door in go.GetComponentsInChildren<Door>(true))
                {
                    door.m_name = s.DisplayName;
                }
                s.Clone = go;
                QualityOfLifePlugin.Log.LogInfo("Grand gates: built " + s.Name
                    + " (" + s.DisplayName + ") = " + s.Source + " scaled x"
                    + Scale.ToString("0.0", CultureInfo.InvariantCulture) + ".");
            }
            catch (Exception e)
            {
                s.BuildFailed = true;
                QualityOfLifePlugin.Log.LogWarning("Grand gates: " + s.Name
                    + " could not be built: " + e);
            }
        }

        // Keep in step with the live source: icon, category, station and
        // materials, and health/cost from the live source x AreaScale unless
        // the balance manifest sets them itself.
        internal static void Refresh(GrandSpec s, GameObject src)
        {
            // Returns without changes when the clone or the live source is absent, or when either
            // lacks a Piece.
            if (s.Clone == null || src == null)
            {
                return;
            }
            Piece srcPiece = src.GetComponent<Piece>();
            Piece clonePiece = s.Clone.GetComponent<Piece>();
            if (srcPiece == null || clonePiece == null)
            {
                return;
            }
            clonePiece.m_category = srcPiece.m_category;
            // A null source icon leaves the clone's existing icon in place.
            if (srcPiece.m_icon != null)
            {
                clonePiece.m_icon = srcPiece.m_icon;
            }
            clonePiece.m_craftingStation = srcPiece.m_craftingStation;
            clonePiece.m_usage |= (Piece.UsageTagFlags)262144;
            CopyMaterials(src, s.Clone);
            Balance bal = Balance.Current;
            WearNTear srcWnt = src.GetComponent<WearNTear>();
            WearNTear cloneWnt = s.Clone.GetComponent<WearNTear>();
            // Health is scaled only when the balance manifest has no health entry for this clone.
            if (srcWnt != null && cloneWnt != null
                && (bal == null || bal.Health == null
                    || !bal.Health.ContainsKey(s.Name)))
            {
                // The small subtraction keeps float noise from rounding up one point too far: 1000
                // x 2.25 gives 2250, and 333 x 2.25 = 749.25 gives 750.
                cloneWnt.m_health = Mathf.Ceil(srcWnt.m_health * AreaScale - 0.001f);
                string healthNote = srcWnt.m_health.ToString("0", CultureInfo.InvariantCulture)
                    + " -> " + cloneWnt.m_health.ToString("0", CultureInfo.InvariantCulture);
                if (healthNote != s.LastHealth)
                {
                    s.LastHealth = healthNote;
                    QualityOfLifePlugin.Log.LogInfo("Grand gates: " + s.DisplayName
                        + " health = " + s.Source + "'s x2.25 rounded up: "
                        + healthNote + ".");
                }
            }
            // A manifest cost entry for the clone leaves its resources alone; health was already
            // handled above, so it is unaffected by this return.
            if (bal != null && bal.Costs != null && bal.Costs.ContainsKey(s.Name))
            {
                return;
            }
            // A source with no resources leaves the clone's cost unchanged.
            if (srcPiece.m_resources == null || srcPiece.m_resources.Length == 0)
            {
                return;
            }
            clonePiece.m_resources = FenceSizes.ScaledCost(srcPiece.m_resources, AreaScale);
            string note = FenceSizes.CostText(srcPiece.m_resources) + " -> "
                          + FenceSizes.CostText(clonePiece.m_resources);
            if (note != s.LastCost)
            {
                s.LastCost = note;
                QualityOfLifePlugin.Log.LogInfo("Grand gates: " + s.DisplayName
                    + " cost = " + s.Source + "'s x2.25 rounded up: " + note + ".");
            }
        }

        /// <summary>
        /// Copies shared materials from src's renderers to dst's renderers matched by index, with
        /// inactive children included.
        /// </summary>
        internal static void CopyMaterials(GameObject src, GameObject dst)
        {
            Renderer[] a = src.GetComponentsInChildren<Renderer>(true);
            Renderer[] b = dst.GetComponentsInChildren<Renderer>(true);
            // Differing renderer counts mean the two hierarchies no longer line up, so nothing is
            // copied.
            if (a.Length != b.Length)
            {
                return;
            }
            for (int i = 0; i < a.Length; i++)
            {
                // Stops at the first pair whose names differ; pairs before it have already been
                // copied.
                if (a[i].name != b[i].name)
                {
                    return;
                }
                Material[] sm = a[i].sharedMaterials;
                Material[] sb = b[i].sharedMaterials;
                bool same = sm.Length == sb.Length;
                for (int j = 0; same && j < sm.Length; j++)
                {
                    if (sm[j] != sb[j])
                    {
                        same = false;
                    }
                }
                // Assigns only when the material arrays differ, so unchanged renderers are not
                // written.
                if (!same)
                {
                    b[i].sharedMaterials = sm;
                }
            }
        }

        /// <summary>
        /// Places each clone right after its source on the source's piece table while the feature
        /// is on, and otherwise removes it from every item's build table; the menu refresh runs
        /// only when something moved.
        /// </summary>
        internal static void SyncHammer()
        {
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            bool on = Enabled && !Bypass;
            bool changed = false;
            List<string> notes = new List<string>();
            foreach (GrandSpec s in Specs)
            {
                if (s.Clone == null)
                {
                    continue;
                }
                GameObject src = ZNetScene.instance.GetPrefab(s.Source);
                // Uses the piece table that LadderSix.TableOf returns for the source; with no
                // table, the clone is removed from every menu.
                PieceTable table = LadderSix.TableOf(src);
                if (table != null)
                {
                    if (on)
                    {
                        int at = table.m_pieces.IndexOf(s.Clone);
                        if (at != table.m_pieces.IndexOf(src) + 1)
                        {
                            if (at >= 0)
                            {
                                table.m_pieces.RemoveAt(at);
                            }
                            // The source index is looked up again after RemoveAt, so it is still
                            // right when the clone sat before the source; with the source at 3 and
                            // the clone at 1, removal puts the source at 2 and the clone goes in
                            // at 3.
                            table.m_pieces.Insert(table.m_pieces.IndexOf(src) + 1,
                                s.Clone);
                            changed = true;
                        }
                        notes.Add(s.DisplayName + " after " + src.name);
                    }
                }
                if (!on || table == null)
                {
                    // Scans every item in ObjectDB, so the clone is taken off whichever build
                    // tables hold it.
                    foreach (GameObject item in ObjectDB.instance.m_items)
                    {
                        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                        PieceTable pieces = drop != null && drop.m_itemData != null
                            && drop.m_itemData.m_shared != null
                            ? drop.m_itemData.m_shared.m_buildPieces : null;
                        if (pieces != null && pieces.m_pieces != null
                            && pieces.m_pieces.Remove(s.Clone))
                        {
                            changed = true;
                        }
                    }
                    notes.Add(s.DisplayName
                        + (on ? " on no menu (its original is on none)" : " off the menu"));
                }
            }
            if (changed)
            {
                // HeavyGateWood's menu order is re-applied only after this pass changed a table.
                HeavyGateWood.SyncHammer();
            }
            string menu = string.Join("; ", notes.ToArray());
            // Logs on the first run, on any change, or when the menu summary text differs from the
            // last one logged.
            if (changed || !s_loggedHammer || menu != s_lastMenu)
            {
                s_loggedHammer = true;
                s_lastMenu = menu;
                QualityOfLifePlugin.Log.LogInfo("Grand gates: "
                    + (on ? "" : "[pieces] grand_gates is false - ") + menu + ".");
            }
            // The local player's piece list is refreshed through reflection only when a table
            // changed; a failure is reported through Quiet.Once.
            if (changed && Player.m_localPlayer != null && s_updateList != null)
            {
                try
                {
                    s_updateList.Invoke(Player.m_localPlayer, null);
                }
                catch (Exception e)
                {
                    Quiet.Once("GrandGates: UpdateAvailablePiecesList", e);
                }
            }
        }

        /// <summary>
        /// Runs HeavyGateWood's pass first, then a full Register when any clone is missing, stale
        /// for this scene, or lacking its source; otherwise it refreshes and re-syncs the menus.
        /// </summary>
        internal static void Again()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }
            HeavyGateWood.Again();
            bool healthy = true;
            foreach (GrandSpec s in Specs)
            {
                if (s.Clone == null || s.Scene != scene || s.Missing)
                {
                    healthy = false;
                    break;
                }
            }
            if (!healthy)
            {
                // Register ends with SyncHammer, so returning here still syncs the menus.
                Register(scene);
                return;
            }
            foreach (GrandSpec s in Specs)
            {
                Refresh(s, scene.GetPrefab(s.Source));
            }
            SyncHammer();
        }

        /// <summary>
        /// Only refreshes health, cost and looks of built clones; menus are left untouched.
        /// </summary>
        internal static void Recount()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }
            foreach (GrandSpec s in Specs)
            {
                if (s.Clone != null)
                {
                    Refresh(s, scene.GetPrefab(s.Source));
                }
            }
        }
    }

    // Runs after the source gates' mods so each source is registered first.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_GrandGates
    {
        /// <summary>
        /// Last priority, after the named source mods and before Piece Balance, so the sources
        /// exist when the clones are built and the clones exist when balance values are applied.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("blacks7ar.FineWoodBuildPieces", "zalnenex.architecture")]
        [HarmonyBefore("zalnenex.piecebalance")]
        private static void Postfix(ZNetScene __instance)
        {
            ZNetScene scene = __instance;
            try
            {
                // SafetyNet.Run wraps the call, and the outer catch logs anything that escapes it.
                SafetyNet.Run("zalnenex.architecture", null, delegate
                {
                    GrandGates.Register(scene);
                });
            }
            catch (Exception e)
            {
                QualityOfLifePlugin.Log.LogWarning("Grand gates could not be registered: " + e);
            }
        }
    }

    // ObjectDB.Awake and CopyOtherDB re-run the pass, so the clones reach the
    // game again after a database rebuild.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_GrandGates
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("blacks7ar.FineWoodBuildPieces", "zalnenex.architecture")]
        private static void Postfix()
        {
            try
            {
                SafetyNet.Run("zalnenex.architecture", null, delegate
                {
                    GrandGates.Again();
                });
            }
            catch (Exception e)
            {
                Quiet.Once("GrandGates: ObjectDB.Awake", e);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_GrandGates
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("blacks7ar.FineWoodBuildPieces", "zalnenex.architecture")]
        private static void Postfix()
        {
            try
            {
                SafetyNet.Run("zalnenex.architecture", null, delegate
                {
                    GrandGates.Again();
                });
            }
            catch (Exception e)
            {
                Quiet.Once("GrandGates: CopyOtherDB", e);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_GrandGates
    {
        [HarmonyAfter("zalnenex.architecture")]
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn triggers a pass; other players' spawns are ignored.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                SafetyNet.Run("zalnenex.architecture", null, delegate
                {
                    GrandGates.Again();
                });
            }
            catch (Exception e)
            {
                Quiet.Once("GrandGates: OnSpawned", e);
            }
        }
    }

    /// <summary>
    /// Runs after Piece Balance applies its values, so clones without manifest entries get their
    /// health and cost recomputed from the updated sources.
    /// </summary>
    [HarmonyPatch(typeof(TalriRo.ZNetScene_Awake_PieceBalance), "ApplyTo")]
    internal static class PieceBalance_ApplyTo_GrandGates
    {
        private static void Postfix()
        {
            try
            {
                GrandGates.Recount();
            }
            catch (Exception e)
            {
                Quiet.Once("GrandGates: after Piece Balance", e);
            }
        }
    }
}
