/*
 * Registration code for the three split mods runs through Track or Shell. They snapshot the prefab
 * hashes in ZNetScene's named-prefab table and in ObjectDB's items, run the body, and record every
 * name that appeared under the mod's guid. Shell queues those names in a per-guid batch and calls
 * Schedule, which notes the frame and creates one FlushHost that survives scene loads. That host
 * calls Flush every frame; Flush logs each pending batch only once a frame passes with no new
 * Schedule, then passes the same location phrase to SafetyNet.FlushWarnings. For labelling, family
 * membership joins FamilyNames' static lists with every tracked name, and LabelPiece and
 * LabelTooltip append a coloured mod-name line unless the WmatGuid plugin is loaded and
 * TestOwnLabel is off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PrireTo {
    // One mod shipped as three: the architecture and tools mods, and the drinks mod.
    // Tracks which prefabs each of them registers, logs them once per frame, and labels
    // their pieces and items with the owning mod's name.
    internal static class ModSplit {
        internal const string ArchGuid = "zalnenex.architecture";
        internal const string ArchName = "ZalneNex Architecture";
        internal const string ToolsGuid = "zalnenex.tools";
        internal const string ToolsName = "ZalneNex Tools";
        internal const string DrinksGuid = "zalnenex.drinks";
        internal const string DrinksName = "ZalneNex Drinks";
        internal const string QolGuid = "zalnenex.qualityoflife";
        internal const string TerrainGuid = "zalnenex.terrainsmooth";
        internal const string WmatGuid = "com.maxsch.valheim.WhichModAddedThis";
        internal const string EpicLootGuid = "randyknapp.mods.epicloot";

        /// <summary>
        /// Cached name lists per guid, built by FamilyNames; it stays null while no octagon roof
        /// pieces exist, so every call rebuilds the lists until they do.
        /// </summary>
        private static Dictionary<string, List<string>> s_family;
        /// <summary>
        /// Roof names from DalriLix.RoofSet, used in place of the live roof pieces while none
        /// exist; filled on first need and then reused.
        /// </summary>
        private static List<string> s_octTable;
        /// <summary>
        /// Bumped by Track whenever a run adds at least one prefab; IsFamily compares it with
        /// s_membersVersion to drop stale member sets.
        /// </summary>
        private static int s_version;
        /// <summary>
        /// The flush component created by Schedule; while it is non-null, Schedule does not create
        /// another.
        /// </summary>
        private static FlushHost s_host;
        /// <summary>
        /// Frame of the latest Schedule call; Flush(false) does nothing during this frame, so
        /// several registrations in one frame are logged together.
        /// </summary>
        private static int s_frame;
        private static ManualLogSource s_log;
        /// <summary>
        /// When true, labels are added even if the WmatGuid plugin is loaded.
        /// </summary>
        internal static bool TestOwnLabel;
        /// <summary>
        /// The description's text property, looked up from the runtime type of the first
        /// description LabelPiece reads and reused afterwards.
        /// </summary>
        private static PropertyInfo s_text;
        /// <summary>
        /// The ObjectDB that s_shared was built against; when ObjectDB.instance differs, s_shared
        /// is cleared.
        /// </summary>
        private static ObjectDB s_sharedDb;

        // Pairs[i] names the patched method and the two names its patch may carry.
        internal static readonly string[] Guids = new string[] { "zalnenex.architecture", "zalnenex.tools", "zalnenex.drinks" };
        internal static readonly string[][] Pairs = new string[][] {
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchOctagon", "ZNetScene_Awake_OctagonRoofs" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchLonghouse", "ZNetScene_Awake_LonghousePieces" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchArch", "ZNetScene_Awake_ArchPieces" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchLadder", "ZNetScene_Awake_LadderSix" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchGate", "ZNetScene_Awake_HeavyGateWood" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchFence", "ZNetScene_Awake_FenceSizes" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchGrand", "ZNetScene_Awake_GrandGates" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchBeam67", "ZNetScene_Awake_Beam67" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsWater", "ZNetScene_Awake_Water" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsHoe", "ZNetScene_Awake_HoeTiers" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsCult", "ZNetScene_Awake_BlackCult338" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsMap", "ZNetScene_Awake_MapItem338" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsSmooth", "ZNetScene_Awake_Smooth" },
            new string[] { "ZNetScene.Awake", "ZNetScene_Awake_DrinksReg", "ZNetScene_Awake_FunDrinks" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_ArchLadder", "ObjectDB_Awake_LadderSix" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_ArchGate", "ObjectDB_Awake_HeavyGateWood" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_ArchFence", "ObjectDB_Awake_FenceSizes" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_ArchGrand", "ObjectDB_Awake_GrandGates" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_ArchBeam67", "ObjectDB_Awake_Beam67" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_ToolsHoe", "ObjectDB_Awake_HoeTiers" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_ToolsCult", "ObjectDB_Awake_BlackCult338" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_ToolsMap", "ObjectDB_Awake_MapItem338" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_ToolsSmooth", "ObjectDB_Awake_Smooth" },
            new string[] { "ObjectDB.Awake", "ObjectDB_Awake_DrinksReg", "ObjectDB_Awake_FunDrinks" },
            new string[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchLadder", "ObjectDB_CopyOtherDB_LadderSix" },
            new string[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchGate", "ObjectDB_CopyOtherDB_HeavyGateWood" },
            new string[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchFence", "ObjectDB_CopyOtherDB_FenceSizes" },
            new string[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchGrand", "ObjectDB_CopyOtherDB_GrandGates" },
            new string[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchBeam67", "ObjectDB_CopyOtherDB_Beam67" },
            new string[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ToolsHoe", "ObjectDB_CopyOtherDB_HoeTiers" },
            new string[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ToolsCult", "ObjectDB_CopyOtherDB_BlackCult338" },
            new string[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ToolsMap", "ObjectDB_CopyOtherDB_MapItem338" },
            new string[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_DrinksReg", "ObjectDB_CopyOtherDB_FunDrinks" },
            new string[] { "Player.OnSpawned", "Player_OnSpawned_ArchLadder", "Player_OnSpawned_LadderSix" },
            new string[] { "Player.OnSpawned", "Player_OnSpawned_ArchGate", "Player_OnSpawned_HeavyGateWood" },
            new string[] { "Player.OnSpawned", "Player_OnSpawned_ArchFence", "Player_OnSpawned_FenceSizes" },
            new string[] { "Player.OnSpawned", "Player_OnSpawned_ArchGrand", "Player_OnSpawned_GrandGates" },
            new string[] { "Player.OnSpawned", "Player_OnSpawned_ArchBeam67", "Player_OnSpawned_Beam67" },
            new string[] { "Player.OnSpawned", "Player_OnSpawned_ToolsSmooth", "Player_OnSpawned_Smooth" }
        };

        /// <summary>
        /// Reflected private ZNetScene field holding prefabs keyed by hash; if it can't be found,
        /// Named returns null.
        /// </summary>
        private static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// Per-guid batches filled by Shell and drained by Flush.
        /// </summary>
        private static readonly Dictionary<string, Batch> s_shell = new Dictionary<string, Batch>();
        /// <summary>
        /// Every name Track has seen each guid add, kept for the process lifetime and merged into
        /// family membership.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> s_seen = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Per-guid member sets for IsFamily, valid only while s_membersVersion and s_membersOct
        /// match the current values; the -1 starting values force a rebuild on the first call.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> s_members = new Dictionary<string, HashSet<string>>();
        private static int s_membersVersion = -1;
        private static int s_membersOct = -1;
        /// <summary>
        /// Hud's piece description field, read by reflection so its text can be extended.
        /// </summary>
        private static readonly FieldInfo s_desc = AccessTools.Field(typeof(Hud), "m_pieceDescription");
        /// <summary>
        /// Per-guid SharedData of the family's item prefabs in s_sharedDb, used for items that have
        /// no drop prefab.
        /// </summary>
        private static readonly Dictionary<string, HashSet<ItemDrop.ItemData.SharedData>> s_shared = new Dictionary<string, HashSet<ItemDrop.ItemData.SharedData>>();

        /// <summary>
        /// Display name for the three split mods; any other guid comes back unchanged.
        /// </summary>
        internal static string NameOf(string guid) {
            if (guid == ArchGuid) {
                return ArchName;
            }
            if (guid == ToolsGuid) {
                return ToolsName;
            }
            if (guid == DrinksGuid) {
                return DrinksName;
            }
            return guid;
        }

        /// <summary>
        /// The tools guid maps to the terrain guid; every other value, including unknown guids,
        /// maps to the QoL guid.
        /// </summary>
        internal static string HostOf(string guid) {
            if (guid == ToolsGuid) {
                return TerrainGuid;
            }
            return QolGuid;
        }

        // The octagon roofs are only cached once they exist; until then the names come
        // from the roof table and nothing is cached.
        internal static List<string> FamilyNames(string guid) {
            // Until the cache exists, the full table for all three guids is built on each call,
            // whichever guid was asked for.
            if (s_family == null) {
                Dictionary<string, List<string>> family = new Dictionary<string, List<string>>();

                List<string> arch = new List<string>();
                // Live roof pieces, with null entries skipped; when there are none, the names come
                // from s_octTable instead.
                List<GameObject> roofs = DalriLix.OctagonRoofs.AllPieces;
                if (roofs.Count > 0) {
                    foreach (GameObject roof in roofs) {
                        if (roof != null) {
                            arch.Add(roof.name);
                        }
                    }
                } else {
                    if (s_octTable == null) {
                        s_octTable = new List<string>();
                        foreach (DalriLix.PieceGeo geo in DalriLix.RoofSet.All()) {
                            s_octTable.Add(geo.Name);
                        }
                    }
                    arch.AddRange(s_octTable);
                }
                // Only the first column of each table row is taken.
                foreach (string[] row in BralaRen.LhTable.Pieces) {
                    arch.Add(row[0]);
                }
                foreach (string[] row in VelreVan.ArchTable.Pieces) {
                    arch.Add(row[0]);
                }
                // Two single pieces are named directly, followed by the names from each spec
                // table.
                arch.Add("ladder_wood_6m_dh");
                arch.Add("BFP_HeavyGate_wood_dh");
                foreach (CalvaTec.FenceSpec spec in CalvaTec.FenceSizes.Specs) {
                    arch.Add(spec.Name);
                }
                foreach (CalvaTec.GrandSpec spec in CalvaTec.GrandGates.Specs) {
                    arch.Add(spec.Name);
                }
                foreach (CalvaTec.BeamSpec spec in CalvaTec.Beam67.Specs) {
                    arch.Add(spec.Name);
                }
                family[ArchGuid] = arch;

                // Tool names are literal entries plus the name lists exposed by AlbeVik.
                List<string> tools = new List<string>();
                tools.Add("zalnenex_smooth_round");
                tools.Add("zalnenex_smooth_square");
                tools.Add("zalnenex_restore_square");
                tools.Add("zalnenex_level_4");
                tools.Add("zalnenex_level_8");
                tools.AddRange(AlbeVik.SmoothTool.WaterToolNames);
                tools.Add("zalnenex_watertool");
                tools.Add("zalnenex_level");
                tools.AddRange(AlbeVik.WaterPieces.Names);
                tools.Add("HoeBronze");
                tools.Add("CultivatorBlackMetal");
                tools.Add("ZalneNexMap");
                family[ToolsGuid] = tools;

                // Each drink adds two names, its base name and its drink name; IsItemName treats
                // both as items.
                List<string> drinks = new List<string>();
                foreach (TelveTra.DrinkDef drink in TelveTra.FunDrinks.Drinks) {
                    drinks.Add(drink.BaseName);
                    drinks.Add(drink.DrinkName);
                }
                family[DrinksGuid] = drinks;

                // With no roofs yet, the table is returned uncached, so a later call can pick up
                // the real roof names.
                if (roofs.Count == 0) {
                    return Copy(family, guid);
                }
                s_family = family;
            }
            return Copy(s_family, guid);
        }

        /// <summary>
        /// Returns a fresh list, so callers can change it without touching the cache; an unknown
        /// guid gives an empty list.
        /// </summary>
        private static List<string> Copy(Dictionary<string, List<string>> family, string guid) {
            List<string> names;
            if (!family.TryGetValue(guid, out names)) {
                return new List<string>();
            }
            return new List<string>(names);
        }

        /// <summary>
        /// Family names that are items, used by IsFamilyItem to choose which names to look up in
        /// ObjectDB; the three literals match entries in the tools list of FamilyNames.
        /// </summary>
        internal static bool IsItemName(string name) {
            if (name == "HoeBronze" || name == "CultivatorBlackMetal" || name == "ZalneNexMap") {
                return true;
            }
            foreach (TelveTra.DrinkDef drink in TelveTra.FunDrinks.Drinks) {
                if (name == drink.BaseName || name == drink.DrinkName) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Order-independent fingerprint: the names are sorted ordinally, joined with newlines,
        /// passed to GetStableHashCode and printed as eight hex digits. For example, {"b","a"} and
        /// {"a","b"} both hash "a\nb". Duplicates are kept, so they change the result.
        /// </summary>
        internal static string NamesHash(IEnumerable<string> names) {
            List<string> sorted = new List<string>(names);
            sorted.Sort(string.CompareOrdinal);
            return StringExtensionMethods.GetStableHashCode(string.Join("\n", sorted.ToArray())).ToString("X8");
        }

        /// <summary>
        /// Reads the scene's prefab-by-hash table by reflection; returns null when there is no
        /// scene or the field was not found.
        /// </summary>
        internal static Dictionary<int, GameObject> Named(ZNetScene scene) {
            if (scene == null || s_named == null) {
                return null;
            }
            return s_named.GetValue(scene) as Dictionary<int, GameObject>;
        }

        /// <summary>
        /// Snapshot of every known prefab hash: the scene table's keys plus the stable hash of each
        /// non-null ObjectDB item name, held together in one set.
        /// </summary>
        private static HashSet<int> Keys(ObjectDB db) {
            HashSet<int> keys = new HashSet<int>();
            Dictionary<int, GameObject> named = Named(ZNetScene.instance);
            if (named != null) {
                foreach (int key in named.Keys) {
                    keys.Add(key);
                }
            }
            if (db != null && db.m_items != null) {
                foreach (GameObject item in db.m_items) {
                    if (item != null) {
                        keys.Add(StringExtensionMethods.GetStableHashCode(item.name));
                    }
                }
            }
            return keys;
        }

        /// <summary>
        /// Lists names whose hash was not in the snapshot, scene entries first, then ObjectDB
        /// items; the seen set makes a prefab added to both appear once.
        /// </summary>
        private static List<string> Diff(HashSet<int> before, ObjectDB db) {
            List<string> added = new List<string>();
            HashSet<int> seen = new HashSet<int>();
            Dictionary<int, GameObject> named = Named(ZNetScene.instance);
            if (named != null) {
                foreach (KeyValuePair<int, GameObject> pair in named) {
                    if (!before.Contains(pair.Key) && seen.Add(pair.Key)) {
                        // A scene entry whose object is null is listed as "#" followed by its
                        // hash.
                        added.Add(pair.Value != null ? pair.Value.name : "#" + pair.Key);
                    }
                }
            }
            if (db != null && db.m_items != null) {
                foreach (GameObject item in db.m_items) {
                    if (item == null) {
                        continue;
                    }
                    string name = item.name;
                    int hash = StringExtensionMethods.GetStableHashCode(name);
                    if (!before.Contains(hash) && seen.Add(hash)) {
                        added.Add(name);
                    }
                }
            }
            return added;
        }

        // Runs body and returns the prefab names it added to ZNetScene and ObjectDB.
        internal static List<string> Track(string guid, ObjectDB db, Action body) {
            // With a null db, the current ObjectDB.instance is used for both the snapshot and the
            // comparison.
            if (db == null) {
                db = ObjectDB.instance;
            }
            HashSet<int> before = Keys(db);
            List<string> added = null;
            try {
                body();
            } finally {
                added = Diff(before, db);
                if (added.Count > 0) {
                    HashSet<string> seen;
                    if (!s_seen.TryGetValue(guid, out seen)) {
                        seen = new HashSet<string>();
                        s_seen[guid] = seen;
                    }
                    foreach (string name in added) {
                        seen.Add(name);
                    }
                    // Any addition invalidates IsFamily's member cache through s_version.
                    s_version++;
                }
            }
            return added;
        }

        private static Batch Get(Dictionary<string, Batch> batches, string guid) {
            Batch batch;
            if (!batches.TryGetValue(guid, out batch)) {
                batch = new Batch();
                batches[guid] = batch;
            }
            return batch;
        }

        /// <summary>
        /// Runs body under Track and, if it added anything, queues the names for the next flush.
        /// The batch logs through the log passed most recently for this guid, or through Logger()
        /// if that was null.
        /// </summary>
        internal static void Shell(string guid, ManualLogSource log, ObjectDB db, Action body) {
            List<string> added = Track(guid, db, body);
            if (added.Count == 0) {
                return;
            }
            Batch batch = Get(s_shell, guid);
            batch.Log = log;
            foreach (string name in added) {
                // Session keeps every name for the process; Pending holds only the names not yet
                // logged.
                batch.Session.Add(name);
                batch.Pending.Add(name);
            }
            Schedule();
        }

        /// <summary>
        /// Returns a copy, so callers can't change the batch; an unknown guid gets an empty batch
        /// created.
        /// </summary>
        internal static HashSet<string> ShellSession(string guid) {
            return new HashSet<string>(Get(s_shell, guid).Session);
        }

        /// <summary>
        /// Called after each queued registration. The host is created only once and survives scene
        /// loads; if creating it throws, the error is reported and the pending batches are flushed
        /// at once instead.
        /// </summary>
        internal static void Schedule() {
            s_frame = Time.frameCount;
            if (s_host != null) {
                return;
            }
            try {
                GameObject host = new GameObject("ZalneNex_ModSplit");
                UnityEngine.Object.DontDestroyOnLoad(host);
                s_host = host.AddComponent<FlushHost>();
            } catch (Exception e) {
                Quiet.Once("ModSplit: flush host", e);
                Flush(true);
            }
        }

        /// <summary>
        /// With now false, nothing happens in the frame of the latest Schedule: registrations
        /// queued in frame 100 are logged by the first Update in frame 101 or later. Each non-empty
        /// batch gives one info line, such as "registered 3 prefabs", or "1 prefab" without the s,
        /// and is then cleared.
        /// </summary>
        internal static void Flush(bool now) {
            if (!now && Time.frameCount == s_frame) {
                return;
            }
            // The location phrase depends only on whether a ZNetScene exists at flush time.
            string where = ZNetScene.instance != null ? "for this world" : "at the main menu";
            foreach (KeyValuePair<string, Batch> pair in s_shell) {
                Batch batch = pair.Value;
                if (batch.Pending.Count == 0) {
                    continue;
                }
                ManualLogSource log = batch.Log ?? Logger();
                log.LogInfo(NameOf(pair.Key) + ": registered " + batch.Pending.Count + " prefab" + (batch.Pending.Count == 1 ? "" : "s") + " " + where + " (names hash " + NamesHash(batch.Pending) + ").");
                batch.Pending.Clear();
            }
            // SafetyNet's warnings are flushed in the same pass, with the same phrase.
            SafetyNet.FlushWarnings(where);
        }

        /// <summary>
        /// Fallback log source shared by all batches, created on first use.
        /// </summary>
        internal static ManualLogSource Logger() {
            if (s_log == null) {
                s_log = BepInEx.Logging.Logger.CreateLogSource("QuanoVel");
            }
            return s_log;
        }

        internal static bool WmatLoaded {
            get { return Chainloader.PluginInfos.ContainsKey(WmatGuid); }
        }

        /// <summary>
        /// A newline and a rich-text colour tag around the display name; the colour depends on
        /// whether the EpicLootGuid plugin is loaded. LabelPiece and LabelTooltip search for this
        /// exact string to detect an existing label.
        /// </summary>
        internal static string LabelLine(string guid) {
            string color = Chainloader.PluginInfos.ContainsKey(EpicLootGuid) ? "#ADD8E6FF" : "orange";
            return "\n<color=" + color + ">" + NameOf(guid) + "</color>";
        }

        /// <summary>
        /// True when prefab is one of the guid's static family names or a name Track recorded for
        /// it; a null or empty name is never a member.
        /// </summary>
        internal static bool IsFamily(string guid, string prefab) {
            if (string.IsNullOrEmpty(prefab)) {
                return false;
            }
            int octCount = DalriLix.OctagonRoofs.AllPieces.Count;
            // The member sets are dropped when new registrations have been tracked or the roof
            // count has changed, since either one changes the names that FamilyNames and s_seen
            // give.
            if (s_membersVersion != s_version || s_membersOct != octCount) {
                s_members.Clear();
                s_membersVersion = s_version;
                s_membersOct = octCount;
            }
            HashSet<string> members;
            if (!s_members.TryGetValue(guid, out members)) {
                members = new HashSet<string>(FamilyNames(guid));
                HashSet<string> seen;
                if (s_seen.TryGetValue(guid, out seen)) {
                    foreach (string name in seen) {
                        members.Add(name);
                    }
                }
                s_members[guid] = members;
            }
            if (members.Contains(prefab)) {
                return true;
            }
            // Names containing '(', such as clone instance names, are retried under the name
            // Utils.GetPrefabName returns.
            return prefab.IndexOf('(') >= 0 && members.Contains(Utils.GetPrefabName(prefab));
        }

        /// <summary>
        /// Appends the label line to the HUD piece description when the piece belongs to guid's
        /// family. It is skipped when any input or the reflected field is missing, or when the
        /// WmatGuid plugin is loaded and TestOwnLabel is off.
        /// </summary>
        internal static void LabelPiece(string guid, Hud hud, Piece piece) {
            if (piece == null || hud == null || s_desc == null || (WmatLoaded && !TestOwnLabel)) {
                return;
            }
            try {
                if (!IsFamily(guid, piece.gameObject.name)) {
                    return;
                }
                object description = s_desc.GetValue(hud);
                if (description == null) {
                    return;
                }
                // The text property is looked up once by reflection; if the description type has
                // none, labelling stops here.
                if (s_text == null) {
                    s_text = description.GetType().GetProperty("text");
                }
                if (s_text == null) {
                    return;
                }
                string text = s_text.GetValue(description, null) as string ?? "";
                string label = LabelLine(guid);
                // A description that already holds this label is left alone, so repeated calls
                // don't stack it.
                if (text.Contains(label)) {
                    return;
                }
                s_text.SetValue(description, text + label, null);
            } catch (Exception e) {
                Quiet.Once("ModSplit: piece label (" + guid + ")", e);
            }
        }

        /// <summary>
        /// An item with a drop prefab is matched by that prefab's name. Others are matched by
        /// looking up their SharedData among the SharedData of the family's item prefabs in the
        /// current ObjectDB. The item itself must not be null.
        /// </summary>
        private static bool IsFamilyItem(string guid, ItemDrop.ItemData item) {
            if (item.m_dropPrefab != null) {
                return IsFamily(guid, item.m_dropPrefab.name);
            }
            if (ObjectDB.instance == null || item.m_shared == null) {
                return false;
            }
            // The set is tied to one ObjectDB, so a different instance resets it.
            if (s_sharedDb != ObjectDB.instance) {
                s_shared.Clear();
                s_sharedDb = ObjectDB.instance;
            }
            HashSet<ItemDrop.ItemData.SharedData> shared;
            // An empty set is rebuilt on the next call, so items that were not yet in ObjectDB are
            // picked up once they appear.
            if (!s_shared.TryGetValue(guid, out shared) || shared.Count == 0) {
                shared = new HashSet<ItemDrop.ItemData.SharedData>();
                foreach (string name in FamilyNames(guid)) {
                    // Only names IsItemName accepts are looked up; a name missing from ObjectDB,
                    // or one without ItemDrop data, is skipped.
                    if (!IsItemName(name)) {
                        continue;
                    }
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) {
                        shared.Add(drop.m_itemData.m_shared);
                    }
                }
                s_shared[guid] = shared;
            }
            return shared.Contains(item.m_shared);
        }

        /// <summary>
        /// Appends the label line to result for family items. It skips crafting tooltips, null
        /// inputs, and the case where the WmatGuid plugin is loaded without TestOwnLabel. The
        /// result is changed in place through ref.
        /// </summary>
        internal static void LabelTooltip(string guid, ItemDrop.ItemData item, bool crafting, ref string result) {
            if (crafting || item == null || result == null || (WmatLoaded && !TestOwnLabel)) {
                return;
            }
            try {
                if (!IsFamilyItem(guid, item)) {
                    return;
                }
                string label = LabelLine(guid);
                if (!result.Contains(label)) {
                    result = result + label;
                }
            } catch (Exception e) {
                Quiet.Once("ModSplit: item label (" + guid + ")", e);
            }
        }

        /// <summary>
        /// Finds a public static ItemData.GetTooltip overload with at least three parameters,
        /// ItemData first and bool third, that returns string. It returns the first match in
        /// reflection order, or null if none fits.
        /// </summary>
        internal static MethodBase TooltipMethod() {
            foreach (MethodInfo method in typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                if (method.Name != "GetTooltip") {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length >= 3 && parameters[0].ParameterType == typeof(ItemDrop.ItemData) && parameters[2].ParameterType == typeof(bool) && method.ReturnType == typeof(string)) {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Per-guid log queue for Shell: Log is the most recent source passed in, Session holds
        /// every name ever added, and Pending holds the names waiting for the next Flush.
        /// </summary>
        private sealed class Batch {
            internal ManualLogSource Log;
            internal readonly HashSet<string> Session = new HashSet<string>();
            internal readonly List<string> Pending = new List<string>();
        }

        /// <summary>
        /// Calls Flush(false) each frame; an exception is reported through Quiet.Once instead of
        /// escaping Update.
        /// </summary>
        private sealed class FlushHost : MonoBehaviour {
            private void Update() {
                try {
                    Flush(false);
                } catch (Exception e) {
                    Quiet.Once("ModSplit: flush", e);
                }
            }
        }
    }
}
