using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvbeZa
{
    // PlanBuild (written against 0.20.0), reached by name so nothing breaks when it is absent.
    internal static class PbApi
    {
        internal const string Guid = "marcopogo.PlanBuild";

        internal static bool Installed { get { return Chainloader.PluginInfos.ContainsKey(Guid); } }

        internal static PieceTable HammerTable() { return Table("_HammerPieceTable"); }
        internal static PieceTable PlanTable() { return Table("_PlanHammerPieceTable"); }

        // A tool's piece table, found through the items that carry it.
        private static PieceTable Table(string name)
        {
            if (ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable t = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (t != null && t.name == name) return t;
            }
            return null;
        }

        /// <summary>PlanDB.OriginalToPlanMap: original prefab name -> its plan.</summary>
        internal static IDictionary OriginalToPlan
        {
            get
            {
                Type db = AccessTools.TypeByName("PlanBuild.Plans.PlanDB");
                PropertyInfo inst = db != null ? AccessTools.Property(db, "Instance") : null;
                FieldInfo map = db != null ? AccessTools.Field(db, "OriginalToPlanMap") : null;
                object o = inst != null ? inst.GetValue(null, null) : null;
                return o != null && map != null ? map.GetValue(o) as IDictionary : null;
            }
        }

        /// <summary>Plan prefab name -> the original's Piece.</summary>
        internal static Dictionary<string, Piece> PlanToOriginal
        {
            get
            {
                IDictionary o2p = OriginalToPlan;
                if (o2p == null || ZNetScene.instance == null) return null;
                var res = new Dictionary<string, Piece>();
                foreach (object key in o2p.Keys)
                {
                    GameObject orig = ZNetScene.instance.GetPrefab(key as string);
                    GameObject plan = ZNetScene.instance.GetPrefab(key + "_planned");
                    if (orig != null && plan != null) res[plan.name] = orig.GetComponent<Piece>();
                }
                return res;
            }
        }

        internal static string PrefabName(GameObject go) { return go == null ? null : Utils.GetPrefabName(go); }

        // PlanBuild's own blacklist: pieces it never plans.
        internal static bool Blacklisted(Piece p)
        {
            string list = ConfigString("PlanBlacklistConfig");
            if (p == null || string.IsNullOrEmpty(list)) return false;
            string name = PrefabName(p.gameObject);
            foreach (string s in list.Split(',')) if (s.Trim() == name) return true;
            return false;
        }

        // PlanBuild's "Plan unknown pieces".
        internal static bool ShowAll()
        {
            FieldInfo f = ConfigField("ShowAllPieces");
            ConfigEntry<bool> e = f != null ? f.GetValue(null) as ConfigEntry<bool> : null;
            return e != null && e.Value;
        }

        private static FieldInfo ConfigField(string name)
        {
            Type cfg = AccessTools.TypeByName("PlanBuild.Config");
            return cfg != null ? AccessTools.Field(cfg, name) : null;
        }

        private static string ConfigString(string name)
        {
            FieldInfo f = ConfigField(name);
            ConfigEntry<string> e = f != null ? f.GetValue(null) as ConfigEntry<string> : null;
            return e != null ? e.Value : null;
        }
    }

    // The plan hammer's menu follows the real hammer's: each plan takes its original's category
    // and usage tags, and is hidden while the original is not on the hammer's list.
    internal static class PlanBuildMirror
    {
        internal static bool TestBypass;

        private static bool On { get { return !TestBypass && PrireTo.BalanceExtra.Flag("planbuild", "mirror_hammer", true); } }

        /// <summary>Asks PlanBuild to scan the piece tables again when a hammer piece it maps has no plan yet.</summary>
        internal static void RescanIfMissing()
        {
            IDictionary o2p = PbApi.OriginalToPlan;
            PieceTable hammer = PbApi.HammerTable();
            if (!On || o2p == null || hammer == null) return;
            foreach (GameObject p in hammer.m_pieces)
            {
                if (p == null || o2p.Contains(p.name) || p.GetComponent<Piece>() == null) continue;
                Type db = AccessTools.TypeByName("PlanBuild.Plans.PlanDB");
                PropertyInfo inst = db != null ? AccessTools.Property(db, "Instance") : null;
                MethodInfo scan = db != null ? AccessTools.Method(db, "ScanPieceTables") : null;
                if (inst != null && scan != null) scan.Invoke(inst.GetValue(null, null), null);
                return;
            }
        }

        /// <summary>Copies the originals' category and tags onto their plans and returns the plans
        /// whose originals the hammer lists for this player; null when the mirror is off.</summary>
        internal static HashSet<Piece> Before(PieceTable plans, HashSet<string> known, Player player, bool noPlacementCost)
        {
            if (!On) return null;
            Dictionary<string, Piece> p2o = PbApi.PlanToOriginal;
            PieceTable hammer = PbApi.HammerTable();
            if (p2o == null || hammer == null || known == null) return null;
            hammer.UpdateAvailable(known, player, false, noPlacementCost);
            var shown = new HashSet<Piece>(hammer.m_availablePieces);
            var allowed = new HashSet<Piece>();
            foreach (GameObject pg in plans.m_pieces)
            {
                Piece plan = pg != null ? pg.GetComponent<Piece>() : null;
                Piece orig;
                if (plan == null || !p2o.TryGetValue(pg.name, out orig) || orig == null) continue;
                // Plans never take the All category.
                plan.m_category = orig.m_category == Piece.PieceCategory.All ? Piece.PieceCategory.Misc : orig.m_category;
                plan.m_usage = orig.m_usage;
                if (shown.Contains(orig)) allowed.Add(plan);
            }
            return allowed;
        }

        /// <summary>Drops from the plan table's lists every plan whose original is not shown.</summary>
        internal static void After(PieceTable plans, HashSet<Piece> allowed, List<List<Piece>> byCategory)
        {
            Dictionary<string, Piece> p2o = PbApi.PlanToOriginal;
            if (p2o == null) return;
            Predicate<Piece> hide = p => p != null && p2o.ContainsKey(p.gameObject.name) && !allowed.Contains(p);
            plans.m_availablePieces.RemoveAll(hide);
            if (byCategory != null) foreach (List<Piece> l in byCategory) l?.RemoveAll(hide);
        }
    }
}
