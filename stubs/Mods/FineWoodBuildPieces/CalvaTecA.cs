// Stand-in for the FineWood Build Pieces mod: its timber items and its Heavy Gate piece on the Hammer, added as the game wakes its registries.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FineWoodBuildPieces
{
    [BepInPlugin("blacks7ar.FineWoodBuildPieces", "FineWoodBuildPieces", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        private static GameObject s_holder;

        private void Awake() { new Harmony("blacks7ar.FineWoodBuildPieces").PatchAll(typeof(Plugin).Assembly); }

        private static GameObject Make(string name)
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("FineWoodBuildPieces");
                s_holder.SetActive(false);
                Object.DontDestroyOnLoad(s_holder);
            }
            var go = new GameObject(name);
            go.transform.SetParent(s_holder.transform, false);
            Prefabs.Add(go);
            return go;
        }

        private static ItemDrop Item(string name, string token)
        {
            ItemDrop d = Make(name).AddComponent<ItemDrop>();
            d.m_itemData.m_shared.m_name = token;
            d.m_itemData.m_shared.m_maxStackSize = 50;
            d.m_itemData.m_dropPrefab = d.gameObject;
            return d;
        }

        // The timber items and the Heavy Gate: a hinged door under a header board, costing FineWood, Bronze and nails.
        internal static void Build(ZNetScene scene)
        {
            if (Prefabs.Count > 0) { return; }
            // The timber is the game's where it already has it.
            GameObject have = scene.GetPrefab("FineWood");
            ItemDrop fine = have != null ? have.GetComponent<ItemDrop>() : Item("FineWood", "$item_finewood");
            if (scene.GetPrefab("RoundLog") == null) { Item("RoundLog", "$item_roundlog"); }
            // The Heavy Gate gets a door, snap points and a box collider but no mesh, while the
            // mod loads its pieces from an asset bundle.
            GameObject gate = Make("BFP_HeavyGate");
            Piece p = gate.AddComponent<Piece>();
            p.m_name = "$bfp_heavygate";
            p.m_category = Piece.PieceCategory.BuildingWorkbench;
            p.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = fine, m_amount = 16 },
                new Piece.Requirement { m_resItem = scene.GetPrefab("Bronze").GetComponent<ItemDrop>(), m_amount = 6 },
                new Piece.Requirement { m_resItem = scene.GetPrefab("BronzeNails").GetComponent<ItemDrop>(), m_amount = 10 },
            };
            WearNTear w = gate.AddComponent<WearNTear>();
            w.m_health = 1400f;
            w.m_materialType = WearNTear.MaterialType.HardWood;
            var door = new GameObject("door");
            door.transform.SetParent(gate.transform, false);
            door.AddComponent<Door>().m_name = "$bfp_heavygate";
            foreach (Vector3 at in new[] { new Vector3(-2f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(-2f, 4f, 0f), new Vector3(2f, 4f, 0f) })
            {
                var snap = new GameObject("_snappoint");
                snap.tag = "snappoint";
                snap.transform.SetParent(gate.transform, false);
                snap.transform.localPosition = at;
            }
            BoxCollider box = gate.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 2f, 0f);
            box.size = new Vector3(4f, 4f, 0.4f);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_FineWood
    {
        private static void Postfix(ZNetScene __instance)
        {
            Plugin.Build(__instance);
            foreach (GameObject go in Plugin.Prefabs)
            {
                if (__instance.m_prefabs.Contains(go)) { continue; }
                __instance.m_prefabs.Add(go);
                __instance.m_namedPrefabs[go.name.GetStableHashCode()] = go;
            }
            GameObject hammer = __instance.GetPrefab("Hammer");
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            GameObject gate = __instance.GetPrefab("BFP_HeavyGate");
            if (table != null && !table.m_pieces.Contains(gate)) { table.m_pieces.Add(gate); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_FineWood
    {
        private static void Postfix(ObjectDB __instance)
        {
            foreach (GameObject go in Plugin.Prefabs)
            {
                if (go.GetComponent<ItemDrop>() != null && !__instance.m_items.Contains(go)) { __instance.m_items.Add(go); }
            }
        }
    }
}
