using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PrireTo
{
    // The split is by PREFAB GROUP: architecture / tools / drinks. Each group is registered by
    // exactly one host mod (see HostOf). The kill list and the hiding both act on that host name.
    // A switched-off group stays registered, so pieces already placed in a saved world keep
    // loading; it is only hidden from the build tools and the recipe list.
    internal static class ModSplit
    {
        internal const string ArchGuid = "zalnenex.architecture";
        internal const string ArchName = "ZalneNex Architecture";
        internal const string ToolsGuid = "zalnenex.tools";
        internal const string ToolsName = "ZalneNex Tools";
        internal const string DrinksGuid = "zalnenex.drinks";
        internal const string DrinksName = "ZalneNex Drinks";

        internal const string TweaksMinVersion = "2.1.8";

        internal const string QolGuid = "zalnenex.qualityoflife";
        internal const string TerrainGuid = "zalnenex.terrainsmooth";
        internal const string WmatGuid = "com.maxsch.valheim.WhichModAddedThis";
        internal const string EpicLootGuid = "randyknapp.mods.epicloot";

        // ---------------------------------------------------------------
        // DIET PROOF. A group whose host is switched off in QuanoVel.disable.txt is NOT
        // unregistered: its pieces still exist, so every building already placed with them
        // keeps loading. Instead those prefab names are removed from the build tools' piece
        // tables and from ObjectDB's recipe list right after the host finishes its registration.
        // ---------------------------------------------------------------
        internal static int HiddenPieces, HiddenRecipes;

        internal static void AfterRegistration(string host, List<string> added, ObjectDB db)
        {
            HashSet<string> names;
            // Names accumulate per host across all calls, so each hide removes the union of
            // everything the host has registered, not only what this call added.
            if (!s_byHost.TryGetValue(host, out names)) { names = new HashSet<string>(); s_byHost[host] = names; }
            if (added != null) foreach (string n in added) names.Add(n);

            // Not killed: nothing to do - registration proper already happened.
            if (!Kill.IsOff(host) || names.Count == 0) return;
            // The ObjectDB that was passed in can differ from ObjectDB.instance, so both lose the
            // hidden entries. When they are the same object, it is cleaned only once.
            try { Hide(host, names, db); if (db != ObjectDB.instance) Hide(host, names, ObjectDB.instance); }
            catch (Exception e) { Quiet.Once("ModSplit: hide (" + host + " switched off)", e); }
        }

        static void Hide(string host, HashSet<string> names, ObjectDB db)
        {
            int p = 0, r = 0;
            if (db != null && db.m_items != null)
            {
                foreach (GameObject go in db.m_items)
                {
                    ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
                    PieceTable pt = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                                  ? item.m_itemData.m_shared.m_buildPieces : null;
                    if (pt == null || pt.m_pieces == null) continue;
                    // Matching by prefab name removes the entry from every tool's piece table that
                    // lists it, not only from the host's own tools.
                    p += pt.m_pieces.RemoveAll(pg => pg != null && names.Contains(pg.name));
                }
                if (db.m_recipes != null)
                    r += db.m_recipes.RemoveAll(rec => rec != null && rec.m_item != null
                                                    && names.Contains(rec.m_item.gameObject.name));
            }
            HiddenPieces += p; HiddenRecipes += r;
            // The key is host plus set size, so the warning repeats only when the host's name set
            // has grown. Hiding the same set again on a later world load stays silent.
            if ((p > 0 || r > 0) && s_hideLogged.Add(host + "|" + names.Count))
                Logger().LogWarning(host + " is switched off in QuanoVel.disable.txt: its " + names.Count +
                    " prefab(s) stay REGISTERED (placed pieces keep loading) but hidden - " + p +
                    " build-tool entr" + (p == 1 ? "y" : "ies") + " and " + r + " recipe(s) removed.");
        }

        // Map a CLASS NAME to the host that owns it. Anything not claimed here follows QoL.
        internal static string HostOfSafetyClass(string safetyClass)
        {
            string[] terrain = { "_Water", "_HoeTiers", "_BlackCult338", "_Smooth" };
            // The suffix test is ordinal and looks only at the end of the class name. A class
            // matching none of these suffixes goes to QoL.
            foreach (string s in terrain) if (safetyClass.EndsWith(s, StringComparison.Ordinal)) return TerrainGuid;
            return QolGuid;
        }

        // Prefab names each host has registered, and the hide warnings already logged.
        static readonly Dictionary<string, HashSet<string>> s_byHost = new Dictionary<string, HashSet<string>>();
        static readonly HashSet<string> s_hideLogged = new HashSet<string>();

        // The three groups.
        internal static readonly string[] Guids = { ArchGuid, ToolsGuid, DrinksGuid };

        // One row per registration hook: the patched method, the group's class and the host's class.
        internal static readonly string[][] Pairs = {
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchOctagon",   "ZNetScene_Awake_OctagonRoofs"   },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchLonghouse", "ZNetScene_Awake_LonghousePieces" },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchArch",      "ZNetScene_Awake_ArchPieces"     },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchLadder",    "ZNetScene_Awake_LadderSix"      },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchGate",      "ZNetScene_Awake_HeavyGateWood"  },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchFence",     "ZNetScene_Awake_FenceSizes"     },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchGrand",     "ZNetScene_Awake_GrandGates"     },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ArchBeam67",    "ZNetScene_Awake_Beam67"         },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsWater",    "ZNetScene_Awake_Water"          },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsHoe",      "ZNetScene_Awake_HoeTiers"       },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsCult",     "ZNetScene_Awake_BlackCult338"   },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsMap",      "ZNetScene_Awake_MapItem338"     },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_ToolsSmooth",   "ZNetScene_Awake_Smooth"         },
            new[] { "ZNetScene.Awake", "ZNetScene_Awake_DrinksReg",     "ZNetScene_Awake_FunDrinks"      },

            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_ArchLadder",    "ObjectDB_Awake_LadderSix"       },
            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_ArchGate",      "ObjectDB_Awake_HeavyGateWood"   },
            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_ArchFence",     "ObjectDB_Awake_FenceSizes"      },
            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_ArchGrand",     "ObjectDB_Awake_GrandGates"      },
            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_ArchBeam67",    "ObjectDB_Awake_Beam67"          },
            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_ToolsHoe",      "ObjectDB_Awake_HoeTiers"        },
            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_ToolsCult",     "ObjectDB_Awake_BlackCult338"    },
            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_ToolsMap",      "ObjectDB_Awake_MapItem338"      },
            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_ToolsSmooth",   "ObjectDB_Awake_Smooth"          },
            new[] { "ObjectDB.Awake",      "ObjectDB_Awake_DrinksReg",     "ObjectDB_Awake_FunDrinks"       },

            new[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchLadder",  "ObjectDB_CopyOtherDB_LadderSix"      },
            new[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchGate",    "ObjectDB_CopyOtherDB_HeavyGateWood"  },
            new[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchFence",   "ObjectDB_CopyOtherDB_FenceSizes"     },
            new[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchGrand",   "ObjectDB_CopyOtherDB_GrandGates"     },
            new[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ArchBeam67",  "ObjectDB_CopyOtherDB_Beam67"         },
            new[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ToolsHoe",    "ObjectDB_CopyOtherDB_HoeTiers"       },
            new[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ToolsCult",   "ObjectDB_CopyOtherDB_BlackCult338"   },
            new[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_ToolsMap",    "ObjectDB_CopyOtherDB_MapItem338"     },
            new[] { "ObjectDB.CopyOtherDB", "ObjectDB_CopyOtherDB_DrinksReg",   "ObjectDB_CopyOtherDB_FunDrinks"      },

            new[] { "Player.OnSpawned", "Player_OnSpawned_ArchLadder",  "Player_OnSpawned_LadderSix"     },
            new[] { "Player.OnSpawned", "Player_OnSpawned_ArchGate",    "Player_OnSpawned_HeavyGateWood" },
            new[] { "Player.OnSpawned", "Player_OnSpawned_ArchFence",   "Player_OnSpawned_FenceSizes"    },
            new[] { "Player.OnSpawned", "Player_OnSpawned_ArchGrand",   "Player_OnSpawned_GrandGates"    },
            new[] { "Player.OnSpawned", "Player_OnSpawned_ArchBeam67",  "Player_OnSpawned_Beam67"        },
            new[] { "Player.OnSpawned", "Player_OnSpawned_ToolsSmooth", "Player_OnSpawned_Smooth"        },
        };

        /// <summary>
        /// This reads a non-public field by name. If the field cannot be found, Named returns null
        /// and tracking sees only ObjectDB items.
        /// </summary>
        static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        static readonly Dictionary<string, Batch> s_shell = new Dictionary<string, Batch>();

        // Every prefab ever registered under each guid, on top of the static family list.
        static readonly Dictionary<string, HashSet<string>> s_seen = new Dictionary<string, HashSet<string>>();

        // IsFamily is asked once per row per tooltip pass, so it is cached. The cache is dropped
        // when the tracking version or the Octagon table size changes.
        static readonly Dictionary<string, HashSet<string>> s_members = new Dictionary<string, HashSet<string>>();
        static int s_membersVersion = -1;
        static int s_membersOct = -1;

        internal static string NameOf(string guid)
        {
            if (guid == ArchGuid) return ArchName;
            if (guid == ToolsGuid) return ToolsName;
            if (guid == DrinksGuid) return DrinksName;
            return guid;
        }

        // The host that registers a group - and therefore the mod whose on/off switch governs it.
        internal static string HostOf(string guid)
        {
            if (guid == ToolsGuid) return TerrainGuid;
            return QolGuid;
        }

        // ---------------------------------------------------------------
        // REGISTRATION-ONLY MODE: the host patches only the hook classes of its own prefab
        // registration, so its pieces stay registered while the host is switched off.
        // ---------------------------------------------------------------
        internal static void RegisterOnly(Harmony h, ManualLogSource log, string pluginName, string host)
        {
            Dictionary<string, Type> byName = new Dictionary<string, Type>();
            // Only the first type with a given simple name is kept. The Pairs table refers to
            // classes by simple name alone.
            foreach (Type t in typeof(ModSplit).Assembly.GetTypes())
                if (!byName.ContainsKey(t.Name)) byName[t.Name] = t;

            HookReport rep = new HookReport(log, pluginName + " (registration only)");
            HashSet<string> done = new HashSet<string>();
            foreach (string[] pair in Pairs)
            {
                string cls = pair[2];                                // "_Host" class title
                // A hook class belongs to the host that HostOfSafetyClass assigns to it. Rows for
                // other hosts are skipped.
                if (HostOfSafetyClass(cls) != host) continue;
                // A class can appear in up to four rows, one per patched method. It is patched
                // only once, and done.Count counts distinct classes.
                if (!done.Add(cls)) continue;                        // several rows per class in the table
                Type t;
                // A missing class is only warned about, and the remaining classes are still
                // patched.
                if (!byName.TryGetValue(cls, out t)) { log.LogWarning("registration-only: class " + cls + " not found"); continue; }
                try { rep.Patch(h, t); }                             // all patches on the class
                catch (Exception e) { rep.Failed(t, e); }
            }
            rep.Summary();
            log.LogWarning(host + " is switched OFF by QuanoVel.disable.txt: only its prefab registration runs (" +
                done.Count + " hook classes) - its building pieces / tools / drinks stay registered so placed pieces are not deleted, hidden from the build tools.");
        }

        // ---------------------------------------------------------------
        // Static family lists per group. While the Octagon table has not registered yet, the
        // fallback roof table is used and the result is not cached, so it is built again later.
        // ---------------------------------------------------------------
        internal static List<string> FamilyNames(string guid)
        {
            if (s_family == null)
            {
                Dictionary<string, List<string>> f = new Dictionary<string, List<string>>();

                List<string> list = new List<string>();
                List<GameObject> reg = DalriLix.OctagonRoofs.AllPieces;
                if (reg.Count > 0)
                {
                    foreach (GameObject go in reg)
                        if (go != null) list.Add(go.name);
                }
                else
                {
                    // The fallback roof names are built once and reused by every rebuild until the
                    // registered list takes over.
                    if (s_octTable == null)
                    {
                        s_octTable = new List<string>();
                        foreach (DalriLix.PieceGeo p in DalriLix.RoofSet.All()) s_octTable.Add(p.Name);
                    }
                    list.AddRange(s_octTable);
                }
                foreach (string[] p in BralaRen.LhTable.Pieces) list.Add(p[0]);
                foreach (string[] p in VelreVan.ArchTable.Pieces) list.Add(p[0]);

                list.Add("ladder_wood_6m_dh");
                list.Add("BFP_HeavyGate_wood_dh");
                foreach (CalvaTec.FenceSpec fs in CalvaTec.FenceSizes.Specs) list.Add(fs.Name);

                foreach (CalvaTec.GrandSpec gs in CalvaTec.GrandGates.Specs) list.Add(gs.Name);
                foreach (CalvaTec.BeamSpec bs in CalvaTec.Beam67.Specs) list.Add(bs.Name);

                f[ArchGuid] = list;

                List<string> tools = new List<string> {
                    "zalnenex_smooth_round", "zalnenex_smooth_square", "zalnenex_restore_square",
                    "zalnenex_level_4", "zalnenex_level_8",
                };
                tools.AddRange(AlbeVik.SmoothTool.WaterToolNames);
                tools.Add("zalnenex_watertool");
                tools.Add("zalnenex_level");
                tools.AddRange(AlbeVik.WaterPieces.Names);
                tools.Add("HoeBronze");
                tools.Add("CultivatorBlackMetal");
                tools.Add("ZalneNexMap");
                f[ToolsGuid] = tools;

                List<string> drinks = new List<string>();
                foreach (TelveTra.DrinkDef d in TelveTra.FunDrinks.Drinks) { drinks.Add(d.BaseName); drinks.Add(d.DrinkName); }
                f[DrinksGuid] = drinks;

                // While the Octagon pieces are unregistered, s_family stays null. The next call
                // then rebuilds the lists and picks up the registered names once they exist.
                if (reg.Count == 0)
                {
                    s_family = null;
                    // The callers get copies, so changing a returned list never alters the cached
                    // family.
                    return Copy(f, guid);
                }
                s_family = f;
            }
            return Copy(s_family, guid);
        }

        static List<string> Copy(Dictionary<string, List<string>> f, string guid)
        {
            List<string> res;
            // An unknown guid yields an empty list, not null.
            return f.TryGetValue(guid, out res) ? new List<string>(res) : new List<string>();
        }

        internal static bool IsItemName(string name)
        {
            // Only these names and the drink names are item prefabs. Every other family name is a
            // piece and is matched by piece name.
            if (name == "HoeBronze" || name == "CultivatorBlackMetal" || name == "ZalneNexMap") return true;
            foreach (TelveTra.DrinkDef d in TelveTra.FunDrinks.Drinks)
                if (name == d.BaseName || name == d.DrinkName) return true;
            return false;
        }

        // The 8-hex stable hash of the sorted names, printed in the registration line so the
        // log can be compared between runs: it changes exactly when a group's prefab set changes.
        internal static string NamesHash(IEnumerable<string> names)
        {
            List<string> sorted = new List<string>(names);
            // Sorting ordinally makes the hash independent of registration order. For example,
            // {"b","a"} and {"a","b"} both hash "a\nb".
            sorted.Sort(string.CompareOrdinal);
            // "X8" always prints eight uppercase hex digits, including for negative hashes.
            return StringExtensionMethods.GetStableHashCode(string.Join("\n", sorted.ToArray())).ToString("X8");
        }

        internal static Dictionary<int, GameObject> Named(ZNetScene sc)
        {
            return sc != null && s_named != null ? s_named.GetValue(sc) as Dictionary<int, GameObject> : null;
        }

        static HashSet<int> Keys(ObjectDB db)
        {
            // Item names are hashed with GetStableHashCode, so they share one key space with the
            // scene keys. A prefab that is in both counts as a single key.
            HashSet<int> h = new HashSet<int>();
            Dictionary<int, GameObject> d = Named(ZNetScene.instance);
            if (d != null) foreach (int k in d.Keys) h.Add(k);
            if (db != null && db.m_items != null)
                foreach (GameObject go in db.m_items)
                    if (go != null) h.Add(StringExtensionMethods.GetStableHashCode(go.name));
            return h;
        }

        static List<string> Diff(HashSet<int> before, ObjectDB db)
        {
            List<string> added = new List<string>();
            HashSet<int> done = new HashSet<int>();
            Dictionary<int, GameObject> d = Named(ZNetScene.instance);
            if (d != null) foreach (KeyValuePair<int, GameObject> kv in d)
                if (!before.Contains(kv.Key) && done.Add(kv.Key)) added.Add(kv.Value != null ? kv.Value.name : "#" + kv.Key);
            if (db != null && db.m_items != null)
                foreach (GameObject go in db.m_items)
                {
                    if (go == null) continue;
                    string name = go.name;
                    int hash = StringExtensionMethods.GetStableHashCode(name);
                    if (!before.Contains(hash) && done.Add(hash)) added.Add(name);
                }
            return added;
        }

        static readonly Dictionary<string, HashSet<ItemDrop.ItemData.SharedData>> s_shared
            = new Dictionary<string, HashSet<ItemDrop.ItemData.SharedData>>();

        // Runs a registration body and returns what it added to ZNetScene.m_namedPrefabs / ObjectDB.m_items.
        internal static List<string> Track(string guid, ObjectDB db, Action body)
        {
            // When no ObjectDB is given and none exists yet, only the scene's named prefabs are
            // compared.
            if (db == null) db = ObjectDB.instance;
            HashSet<int> before = Keys(db);
            List<string> added = null;
            // If the body throws, the diff is still recorded in s_seen and s_version, but the
            // exception then propagates. Shell's hiding and log queueing do not run for that call.
            try { body(); }
            finally
            {
                // Diff even when the body threw partway: a host that registered part of the
                // set has still changed the catalog.
                added = Diff(before, db);
                // The version moves only when something was added. That is what invalidates the
                // IsFamily cache.
                if (added.Count > 0)
                {
                    HashSet<string> known;
                    if (!s_seen.TryGetValue(guid, out known)) { known = new HashSet<string>(); s_seen[guid] = known; }
                    foreach (string n in added) known.Add(n);
                    s_version++;
                }
            }
            return added;
        }

        /// <summary>
        /// Log is the source of the most recent Shell call for the guid. It falls back to the
        /// shared "QuanoVel" source when none was given.
        /// </summary>
        class Batch { internal ManualLogSource Log; internal readonly HashSet<string> Session = new HashSet<string>(); internal readonly List<string> Pending = new List<string>(); }

        static Batch Get(Dictionary<string, Batch> d, string guid)
        {
            Batch b;
            if (!d.TryGetValue(guid, out b)) { b = new Batch(); d[guid] = b; }
            return b;
        }

        // Runs everything the given group ADDS under its own host, hides it when that host is
        // switched off, and queues the added names for the registration log line.
        internal static void Shell(string guid, ManualLogSource log, ObjectDB db, Action body)
        {
            Shell(guid, HostOf(guid), log, db, body);
        }

        // The calling mod passes its own host, which the kill list is checked against.
        internal static void Shell(string guid, string host, ManualLogSource log, ObjectDB db, Action body)
        {
            List<string> added = Track(guid, db, body);
            // AfterRegistration runs even when this call added nothing: a later ObjectDB, such as
            // one filled by CopyOtherDB, must still have every name recorded earlier for the host
            // removed again.
            AfterRegistration(host, added, db != null ? db : ObjectDB.instance);
            if (added.Count == 0) return;
            Batch b = Get(s_shell, guid);
            b.Log = log;
            foreach (string n in added) { b.Session.Add(n); b.Pending.Add(n); }
            Schedule();
        }

        internal static HashSet<string> ShellSession(string guid)
        {
            // This returns a copy, so the caller cannot change the batch.
            return new HashSet<string>(Get(s_shell, guid).Session);
        }

        // ---------------------------------------------------------------
        // Registration log line
        //
        // Written one frame after the last registration, so every host in this session has
        // finished its registration first.
        // ---------------------------------------------------------------
        internal static void Schedule()
        {
            // Every registration pushes the flush frame forward, so a burst of registrations
            // produces one log line per group.
            s_frame = UnityEngine.Time.frameCount;
            // One flush object serves the whole session.
            if (s_host != null) return;
            try
            {
                GameObject go = new GameObject("ZalneNex_ModSplit");
                // The flush object survives scene loads, so registrations after a world change are
                // still logged.
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_host = go.AddComponent<FlushHost>();
            }
            catch (Exception e) { Quiet.Once("ModSplit: flush host", e); Flush(true); }
        }

        internal static void Flush(bool now)
        {
            // Wait until the frame of the last registration has passed.
            if (!now && UnityEngine.Time.frameCount == s_frame) return;
            // The phase comes from whether a ZNetScene exists at flush time, not at registration
            // time.
            string phase = ZNetScene.instance != null ? "for this world" : "at the main menu";
            foreach (KeyValuePair<string, Batch> kv in s_shell)
            {
                Batch b = kv.Value;
                if (b.Pending.Count == 0) continue;
                (b.Log ?? Logger()).LogInfo(NameOf(kv.Key) + ": registered " + b.Pending.Count + " prefab" + (b.Pending.Count == 1 ? "" : "s") + " " + phase + " (names hash " + NamesHash(b.Pending) + ").");
                // Pending is cleared after logging, while Session keeps every name for the whole
                // run. A later flush reports only new names.
                b.Pending.Clear();
            }
            SafetyNet.FlushWarnings(phase);
        }

        internal static ManualLogSource Logger()
        {
            // The log source is created on first use and shared by every caller without a log of
            // its own.
            if (s_log == null) s_log = BepInEx.Logging.Logger.CreateLogSource("QuanoVel");
            return s_log;
        }

        // ---------------------------------------------------------------
        // Group labels in tooltips
        //
        // When WhichModAddedThis is installed it shows its own source line, so the own label is
        // left out unless TestOwnLabel is set.
        // ---------------------------------------------------------------
        internal static bool WmatLoaded
        {
            // This is checked on every call, so the result follows the current plugin list.
            get { return Chainloader.PluginInfos.ContainsKey(WmatGuid); }
        }

        internal static bool TestOwnLabel;

        static readonly FieldInfo s_desc = AccessTools.Field(typeof(Hud), "m_pieceDescription");
        static PropertyInfo s_text;

        // Light blue when Epic Loot is installed, orange otherwise.
        internal static string LabelLine(string guid)
        {
            return "\n<color=" + (Chainloader.PluginInfos.ContainsKey(EpicLootGuid) ? "#ADD8E6FF" : "orange") +
                ">" + NameOf(guid) + "</color>";
        }

        internal static bool IsFamily(string guid, string prefab)
        {
            // Null or empty names are never members.
            if (string.IsNullOrEmpty(prefab)) return false;
            // Invalidate when the tracking version moves or the Octagon table registers.
            int oct = DalriLix.OctagonRoofs.AllPieces.Count;
            // The whole cache is dropped when anything new was tracked or the Octagon registration
            // count changed. The start values of -1 force a build on the first call.
            if (s_membersVersion != s_version || s_membersOct != oct) { s_members.Clear(); s_membersVersion = s_version; s_membersOct = oct; }
            HashSet<string> set;
            if (!s_members.TryGetValue(guid, out set))
            {
                // The members are the static family list plus every name this guid has actually
                // registered.
                set = new HashSet<string>(FamilyNames(guid));
                HashSet<string> seen;
                if (s_seen.TryGetValue(guid, out seen)) foreach (string n in seen) set.Add(n);
                s_members[guid] = set;
            }
            if (set.Contains(prefab)) return true;
            // Instantiated copies are named "<Name>(Clone)": they keep the family label.
            return prefab.IndexOf('(') >= 0 && set.Contains(Utils.GetPrefabName(prefab));
        }

        // Appends the group label to the build menu's piece description.
        internal static void LabelPiece(string guid, Hud hud, Piece piece)
        {
            // When WhichModAddedThis is loaded, its own source line replaces this label unless
            // TestOwnLabel is set.
            if (piece == null || hud == null || s_desc == null || (WmatLoaded && !TestOwnLabel)) return;
            try
            {
                if (!IsFamily(guid, piece.gameObject.name)) return;

                object bar = s_desc.GetValue(hud);
                if (bar == null) return;
                // The text property is looked up once on the runtime type of the description
                // object, then reused.
                if (s_text == null) s_text = bar.GetType().GetProperty("text");
                if (s_text == null) return;
                string t = s_text.GetValue(bar, null) as string ?? "";
                string line = LabelLine(guid);
                // The label line itself is the marker, so repeated hover updates never append it
                // twice.
                if (t.Contains(line)) return;                 // already labelled
                s_text.SetValue(bar, t + line, null);
            }
            catch (Exception e) { Quiet.Once("ModSplit: piece label (" + guid + ")", e); }
        }

        // Decides by the drop prefab's name, or else by the item's shared data.
        static bool IsFamilyItem(string guid, ItemDrop.ItemData item)
        {
            // Whenever a drop prefab exists, the decision rests on its name alone and shared data
            // is not consulted.
            if (item.m_dropPrefab != null) return IsFamily(guid, item.m_dropPrefab.name);

            // No drop prefab: compare the shared data with that of the group's item prefabs.
            if (ObjectDB.instance == null || item.m_shared == null) return false;
            // The cache is bound to one ObjectDB instance. A new instance, for example in another
            // world, starts with an empty cache.
            if (s_sharedDb != ObjectDB.instance) { s_shared.Clear(); s_sharedDb = ObjectDB.instance; }
            HashSet<ItemDrop.ItemData.SharedData> set;
            // An empty set is rebuilt on every call, so items that reach ObjectDB later are still
            // found.
            if (!s_shared.TryGetValue(guid, out set) || set.Count == 0)
            {
                set = new HashSet<ItemDrop.ItemData.SharedData>();
                foreach (string name in FamilyNames(guid))
                {
                    if (!IsItemName(name)) continue;                 // the host's own pieces go by piece name
                    GameObject p = ObjectDB.instance.GetItemPrefab(name);
                    ItemDrop id = p != null ? p.GetComponent<ItemDrop>() : null;
                    if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null) set.Add(id.m_itemData.m_shared);
                }
                s_shared[guid] = set;
            }
            return set.Contains(item.m_shared);
        }

        // Appends the group label to an item tooltip (not in the crafting list).
        internal static void LabelTooltip(string guid, ItemDrop.ItemData item, bool crafting, ref string result)
        {
            // Crafting-list tooltips are left unlabelled.
            if (crafting || item == null || result == null || (WmatLoaded && !TestOwnLabel)) return;
            try
            {
                if (!IsFamilyItem(guid, item)) return;
                string line = LabelLine(guid);
                if (!result.Contains(line)) result = result + line;
            }
            catch (Exception e) { Quiet.Once("ModSplit: item label (" + guid + ")", e); }
        }

        internal static MethodBase TooltipMethod()
        {
            // The static GetTooltip that takes the item first and the crafting flag third and
            // returns a string.
            foreach (MethodInfo m in typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                if (m.Name != "GetTooltip") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length >= 3 && ps[0].ParameterType == typeof(ItemDrop.ItemData) && ps[2].ParameterType == typeof(bool) && m.ReturnType == typeof(string)) return m;
            }
            return null;
        }

        class FlushHost : MonoBehaviour
        {
            /// <summary>
            /// Exceptions are caught so that Update keeps running every frame. Flush returns early
            /// during the registration frame.
            /// </summary>
            void Update() { try { Flush(false); } catch (Exception e) { Quiet.Once("ModSplit: flush", e); } }
        }

        // ---------------------------------------------------------------
        // State
        // ---------------------------------------------------------------
        static ManualLogSource s_log;
        static FlushHost s_host;
        static int s_frame;
        static int s_version;
        static Dictionary<string, List<string>> s_family;
        static List<string> s_octTable;
        static ObjectDB s_sharedDb;
    }
}
