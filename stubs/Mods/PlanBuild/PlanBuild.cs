// Stand-in for the PlanBuild mod: its plan hammer, items and pieces, the plan of every hammer piece, and blueprints.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using PlanBuild.Blueprints;
using PlanBuild.Plans;
using UnityEngine;

namespace PlanBuild
{
    [BepInPlugin("marcopogo.PlanBuild", "PlanBuild", "0.20.0")]
    public class PlanBuildPlugin : BaseUnityPlugin
    {
        public void Awake()
        {
            PlanBuild.Config.ShowAllPieces = base.Config.Bind("Plans", "Plan unknown pieces", false, "Plans of pieces the player has not unlocked yet.");
            PlanBuild.Config.PlanBlacklistConfig = base.Config.Bind("Plans", "Plan blacklist", "", "Pieces that never get a plan.");
            PlanBuild.Config.DefaultBuildModeConfig = base.Config.Bind("Blueprints", "Default build mode", BuildMode.Planned, "Planned: plan pieces to fill with materials; Direct: real pieces at once.");
        }

        // Its own content comes once the world's registries are up.
        public void Update()
        {
            if (PlanDB.Instance.m_setUp || ObjectDB.instance == null || ZNetScene.instance == null) { return; }
            PlanDB.Instance.Setup();
        }
    }

    public enum BuildMode { Planned, Direct }

    public static class Config
    {
        public static ConfigEntry<BuildMode> DefaultBuildModeConfig;
        public static ConfigEntry<bool> ShowAllPieces;
        public static ConfigEntry<string> PlanBlacklistConfig;
    }
}

namespace PlanBuild.Plans
{
    public class PlanPiece : MonoBehaviour
    {
        public Piece originalPiece;
    }

    public class PlanDB
    {
        public static PlanDB Instance { get; } = new PlanDB();
        public readonly Dictionary<string, Piece> OriginalToPlanMap = new Dictionary<string, Piece>();
        public bool m_setUp;
        private GameObject m_holder;

        // The plan hammer with its table, the rune and the crystal, and the pieces built with the real hammer.
        public void Setup()
        {
            m_setUp = true;
            m_holder = new GameObject("_PlanBuildPrefabs");
            m_holder.SetActive(false);
            Object.DontDestroyOnLoad(m_holder);
            PieceTable planTable = Make("_PlanHammerPieceTable").AddComponent<PieceTable>();
            Item("PlanHammer", "$item_plan_hammer", planTable, "Wood:1");
            Item("BlueprintRune", "$item_blueprintrune", null, "Stone:1");
            Item("PlanCrystal", "$item_plan_crystal", null, "GreydwarfEye:1");
            PieceTable hammer = Table("_HammerPieceTable");
            if (hammer != null)
            {
                hammer.m_pieces.Add(Piece("piece_plan_totem", "Wood:1,GreydwarfEye:1"));
                hammer.m_pieces.Add(Piece("piece_world_standing_blueprint_rune", "Stone:5"));
                hammer.m_pieces.Add(Piece("piece_world_blueprint_rune", "Stone:5"));
            }
            ScanPieceTables();
        }

        // A plan for every piece on the hammer that has none yet.
        public void ScanPieceTables()
        {
            PieceTable hammer = Table("_HammerPieceTable"), plans = Table("_PlanHammerPieceTable");
            if (hammer == null || plans == null) { return; }
            string[] blacklist = (Config.PlanBlacklistConfig != null ? Config.PlanBlacklistConfig.Value : "").Split(',').Select(s => s.Trim()).ToArray();
            foreach (GameObject go in hammer.m_pieces.ToList())
            {
                Piece orig = go != null ? go.GetComponent<Piece>() : null;
                if (orig == null || OriginalToPlanMap.ContainsKey(go.name) || blacklist.Contains(go.name) || go.GetComponent<PlanPiece>() != null) { continue; }
                GameObject plan = Make(go.name + "_planned");
                Piece p = plan.AddComponent<Piece>();
                p.m_name = orig.m_name + "_planned";
                p.m_category = orig.m_category;
                p.m_usage = orig.m_usage;
                plan.AddComponent<PlanPiece>().originalPiece = orig;
                plans.m_pieces.Add(plan);
                OriginalToPlanMap[go.name] = p;
            }
        }

        internal static PieceTable Table(string name)
        {
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable t = item != null && item.GetComponent<ItemDrop>() != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                if (t != null && t.name == name) { return t; }
            }
            return null;
        }

        private GameObject Make(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(m_holder.transform, false);
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            return go;
        }

        private void Item(string name, string token, PieceTable table, string cost)
        {
            GameObject go = Make(name);
            ItemDrop d = go.AddComponent<ItemDrop>();
            d.m_itemData.m_shared.m_name = token;
            d.m_itemData.m_shared.m_weight = 0f;
            d.m_itemData.m_shared.m_buildPieces = table;
            ObjectDB.instance.m_items.Add(go);
            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + name;
            r.m_item = d;
            r.m_craftingStation = Station("$piece_workbench");
            r.m_resources = Requirements(cost);
            ObjectDB.instance.m_recipes.Add(r);
        }

        private GameObject Piece(string name, string cost)
        {
            GameObject go = Make(name);
            Piece p = go.AddComponent<Piece>();
            p.m_name = "$" + name;
            p.m_craftingStation = Station("$piece_workbench");
            p.m_resources = Requirements(cost);
            return go;
        }

        private static CraftingStation Station(string token)
        {
            return ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<CraftingStation>()).FirstOrDefault(c => c != null && c.m_name == token);
        }

        private static Piece.Requirement[] Requirements(string cost)
        {
            return cost.Split(',').Select(c => c.Split(':')).Select(c => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(c[0])?.GetComponent<ItemDrop>(),
                m_amount = int.Parse(c[1]),
            }).Where(r => r.m_resItem != null).ToArray();
        }
    }
}

namespace PlanBuild.Blueprints
{
    public class PieceEntry
    {
        public string name;
    }

    public class Blueprint
    {
        public PieceEntry[] PieceEntries = new PieceEntry[0];
        public PieceEntry[] MirroredPieceEntries;
    }

    public static class BlueprintManager
    {
        public static readonly Dictionary<string, Blueprint> LocalBlueprints = new Dictionary<string, Blueprint>();

        public static bool TryGetBlueprint(string id, out Blueprint bp) { return LocalBlueprints.TryGetValue(id, out bp); }
    }
}

namespace PlanBuild.Blueprints.Components
{
    public class PlacementComponent : MonoBehaviour
    {
        public readonly List<string> m_placed = new List<string>();

        // Places the plan of every entry of the blueprint that the piece stands for.
        public void PlaceBlueprint(Player player, Piece piece)
        {
            if (!BlueprintManager.TryGetBlueprint(piece.gameObject.name, out Blueprint bp)) { return; }
            foreach (PieceEntry e in bp.PieceEntries) { m_placed.Add(e.name); }
        }
    }
}
