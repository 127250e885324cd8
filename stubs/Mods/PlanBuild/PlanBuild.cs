// Stand-in for the PlanBuild mod: its plan hammer, items and pieces, the plan of every hammer piece, and blueprints.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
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
            new Harmony("marcopogo.PlanBuild").PatchAll(typeof(PlanBuildPlugin).Assembly);
        }

        // Pieces other mods put on the hammer after the item database woke get their plans once the world runs.
        public void Update()
        {
            if (!PlanDB.Instance.m_setUp || PlanDB.Instance.m_rescanned) { return; }
            PlanDB.Instance.m_rescanned = true;
            PlanDB.Instance.ScanPieceTables();
        }
    }

    // Its own items and pieces come as the game wakes its item database, in every world.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_PlanBuild
    {
        private static void Postfix()
        {
            if (ZNetScene.instance == null) { return; }
            if (!PlanDB.Instance.m_setUp) { PlanDB.Instance.Setup(); }
            else { PlanDB.Instance.Register(); }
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
    // A plan: the original piece's ghost that fills with its materials and is then built as the original.
    public class PlanPiece : MonoBehaviour
    {
        public Piece originalPiece;
        private Dictionary<string, int> m_added;

        private int Added(Piece.Requirement r)
        {
            int n = 0;
            return m_added != null && m_added.TryGetValue(r.m_resItem.m_itemData.m_shared.m_name, out n) ? n : 0;
        }

        public bool HasAllResources() { return originalPiece.m_resources.All(r => r.m_resItem == null || Added(r) >= r.m_amount); }

        // Takes what is still missing, as far as the inventory holds it.
        public void AddAllMaterials(StandardInventory inventory)
        {
            if (m_added == null) { m_added = new Dictionary<string, int>(); }
            foreach (Piece.Requirement r in originalPiece.m_resources.Where(r => r.m_resItem != null))
            {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int take = Mathf.Min(r.m_amount - Added(r), inventory.CountItems(name));
                if (take <= 0) { continue; }
                inventory.RemoveItem(name, take);
                m_added[name] = Added(r) + take;
            }
        }

        // The original piece in the plan's place, once every material is in.
        public void Build(long playerId)
        {
            if (!HasAllResources()) { return; }
            // The playerId argument goes unused here: this stub spawns the piece with a plain
            // local Instantiate and records no creator, while PlanBuild's plan marks the player
            // who completes it as the new piece's creator.
            Object.Instantiate(originalPiece.gameObject, transform.position, transform.rotation);
            Object.Destroy(gameObject);
        }

        // The player's use puts in what they carry, and builds the piece when that completes it.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            if (player == null) { return false; }
            AddAllMaterials(new StandardInventory(player.GetInventory()));
            Build(player.GetPlayerID());
            return true;
        }

        public class StandardInventory
        {
            private readonly Inventory m_inventory;
            public StandardInventory(Inventory inventory) { m_inventory = inventory; }
            public int CountItems(string name) { return m_inventory.CountItems(name); }
            public void RemoveItem(string name, int amount) { m_inventory.RemoveItem(name, amount); }
        }
    }

    public class PlanDB
    {
        public static PlanDB Instance { get; } = new PlanDB();
        public readonly Dictionary<string, Piece> OriginalToPlanMap = new Dictionary<string, Piece>();
        public bool m_setUp, m_rescanned;
        private GameObject m_holder;
        private readonly List<Recipe> m_recipes = new List<Recipe>();

        // A later world's scene and item database get the prefabs and recipes made for the first.
        public void Register()
        {
            for (int i = 0; i < m_holder.transform.childCount; i++)
            {
                GameObject go = m_holder.transform.GetChild(i).gameObject;
                if (!ZNetScene.instance.m_prefabs.Contains(go)) { ZNetScene.instance.m_prefabs.Add(go); ZNetScene.instance.m_namedPrefabs[go.name.GetStableHashCode()] = go; }
                if (go.GetComponent<ItemDrop>() != null && !ObjectDB.instance.m_items.Contains(go)) { ObjectDB.instance.m_items.Add(go); }
            }
            foreach (Recipe r in m_recipes) { if (!ObjectDB.instance.m_recipes.Contains(r)) { ObjectDB.instance.m_recipes.Add(r); } }
        }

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
            m_recipes.Add(r);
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
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    // A blueprint file: header lines, then after "#Pieces" one "name;category;x;y;z;qx;qy;qz;qw;..." line a piece.
    public class Blueprint
    {
        public enum Format { VBuild, Blueprint }

        public const string PiecePrefix = "piece_blueprint:";
        public string ID;
        public string FileLocation;
        public PieceEntry[] PieceEntries = new PieceEntry[0];
        public PieceEntry[] MirroredPieceEntries;
        public Piece PiecePrefab { get; private set; }
        private string[] m_lines = new string[0];

        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        public static Blueprint FromArray(string id, string[] lines, Format format)
        {
            var entries = new List<PieceEntry>();
            bool pieces = false;
            foreach (string line in lines)
            {
                // The format argument is ignored in this stub, so every file is read as
                // semicolon-separated lines under "#Pieces"; PlanBuild reads VBuild files in their
                // own space-separated layout.
                if (line.StartsWith("#")) { pieces = line.Trim() == "#Pieces"; continue; }
                string[] f = line.Split(';');
                if (!pieces || f.Length < 9) { continue; }
                // Only the name, position and rotation are kept here; the category field and any
                // fields after the rotation are dropped, although PlanBuild's piece entries keep
                // the category too.
                entries.Add(new PieceEntry { name = f[0], position = new Vector3(F(f[2]), F(f[3]), F(f[4])), rotation = new Quaternion(F(f[5]), F(f[6]), F(f[7]), F(f[8])) });
            }
            string file = Path.Combine(Path.Combine(Paths.ConfigPath, "PlanBuild"), id + ".blueprint");
            return new Blueprint { ID = id, FileLocation = file, PieceEntries = entries.ToArray(), MirroredPieceEntries = entries.ToArray(), m_lines = lines };
        }

        public static Blueprint FromFile(string path)
        {
            Blueprint bp = FromArray(Path.GetFileNameWithoutExtension(path), File.ReadAllLines(path), Format.Blueprint);
            bp.FileLocation = path;
            return bp;
        }

        public bool ToFile()
        {
            File.WriteAllLines(FileLocation, m_lines);
            return true;
        }

        // The build-menu piece that places this blueprint.
        public bool CreatePiece()
        {
            var go = new GameObject(PiecePrefix + ID);
            PiecePrefab = go.AddComponent<Piece>();
            PiecePrefab.m_name = ID;
            go.AddComponent<Components.PlacementComponent>();
            return true;
        }

        public void DestroyBlueprint()
        {
            if (PiecePrefab != null) { Object.Destroy(PiecePrefab.gameObject); }
            PiecePrefab = null;
        }
    }

    public static class BlueprintManager
    {
        public static readonly Dictionary<string, Blueprint> LocalBlueprints = new Dictionary<string, Blueprint>();

        // Takes a blueprint's id or its build piece's own name, "piece_blueprint:<id>".
        public static bool TryGetBlueprint(string id, out Blueprint bp)
        {
            if (id.StartsWith(Blueprint.PiecePrefix)) { id = id.Substring(Blueprint.PiecePrefix.Length); }
            return LocalBlueprints.TryGetValue(id, out bp);
        }
    }
}

namespace PlanBuild.Blueprints.Components
{
    public class PlacementComponent : MonoBehaviour
    {
        public readonly List<string> m_placed = new List<string>();

        // Lists every entry of the blueprint that the piece stands for, and at the player's placement ghost puts
        // down its plan, or in Direct build mode the piece itself.
        public void PlaceBlueprint(Player player, Piece piece)
        {
            if (!BlueprintManager.TryGetBlueprint(piece.gameObject.name, out Blueprint bp)) { return; }
            GameObject ghost = player.m_placementGhost;
            bool direct = PlanBuild.Config.DefaultBuildModeConfig != null && PlanBuild.Config.DefaultBuildModeConfig.Value == BuildMode.Direct;
            foreach (PieceEntry e in bp.PieceEntries)
            {
                m_placed.Add(e.name);
                GameObject prefab = ghost != null ? ZNetScene.instance.GetPrefab(direct ? e.name : e.name + "_planned") : null;
                if (prefab != null) { Object.Instantiate(prefab, ghost.transform.position + ghost.transform.rotation * e.position, ghost.transform.rotation * e.rotation); }
            }
        }
    }
}
