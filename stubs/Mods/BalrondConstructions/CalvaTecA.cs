// Stand-in for the Balrond Constructions mod: its plot fences (1 m, 3 m) and the 2 m plot fence gate on the Hammer, added as the game wakes its registries.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BalrondConstructions
{
    [BepInPlugin("balrond.astafaraios.BalrondConstructions", "BalrondConstructions", "1.0.0")]
    public class Launch : BaseUnityPlugin
    {
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        private static GameObject s_holder;

        private void Awake() { new Harmony("balrond.astafaraios.BalrondConstructions").PatchAll(typeof(Launch).Assembly); }

        // A plank: a box from x0 to x1, 1 m high, 0.1 m deep, its faces on their own corners.
        private static Mesh Plank(float x0, float x1)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            Vector3[] c = { new Vector3(x0, 0f, -0.05f), new Vector3(x1, 0f, -0.05f), new Vector3(x1, 1f, -0.05f), new Vector3(x0, 1f, -0.05f),
                            new Vector3(x0, 0f, 0.05f), new Vector3(x1, 0f, 0.05f), new Vector3(x1, 1f, 0.05f), new Vector3(x0, 1f, 0.05f) };
            int[][] faces = { new[] { 0, 1, 2, 3 }, new[] { 5, 4, 7, 6 }, new[] { 4, 0, 3, 7 }, new[] { 1, 5, 6, 2 }, new[] { 3, 2, 6, 7 }, new[] { 4, 5, 1, 0 } };
            foreach (int[] f in faces)
            {
                int o = v.Count;
                foreach (int i in f) v.Add(c[i]);
                t.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
            }
            var m = new Mesh { name = "plank" };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        private static void Look(Transform parent, Mesh mesh)
        {
            var go = new GameObject("model");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
        }

        private static GameObject Fence(ZNetScene scene, string name, float width, float health, params Piece.Requirement[] cost)
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("BalrondConstructions");
                s_holder.SetActive(false);
                Object.DontDestroyOnLoad(s_holder);
            }
            var go = new GameObject(name);
            go.transform.SetParent(s_holder.transform, false);
            Piece p = go.AddComponent<Piece>();
            p.m_name = "$" + name;
            p.m_category = Piece.PieceCategory.BuildingWorkbench;
            p.m_resources = cost;
            WearNTear w = go.AddComponent<WearNTear>();
            w.m_health = health;
            foreach (float x in new[] { -width / 2f, width / 2f })
            {
                var snap = new GameObject("_snappoint");
                snap.tag = "snappoint";
                snap.transform.SetParent(go.transform, false);
                snap.transform.localPosition = new Vector3(x, 0f, 0f);
            }
            Prefabs.Add(go);
            return go;
        }

        private static Piece.Requirement Req(ZNetScene scene, string item, int amount)
        {
            return new Piece.Requirement { m_resItem = scene.GetPrefab(item).GetComponent<ItemDrop>(), m_amount = amount };
        }

        /// <summary>
        /// Builds the pieces in code as bare meshes with no material, while the mod loads its
        /// prefabs from an asset bundle; only these three of its pieces exist here.
        /// </summary>
        internal static void Build(ZNetScene scene)
        {
            if (Prefabs.Count > 0) { return; }
            Look(Fence(scene, "wood_plot_1m_bal", 1f, 100f, Req(scene, "Wood", 1)).transform, Plank(-0.5f, 0.5f));
            Look(Fence(scene, "wood_plot_3m_bal", 3f, 300f, Req(scene, "Wood", 2)).transform, Plank(-1.5f, 1.5f));
            // The gate: a post at each end and a door leaf hinged at the left post.
            GameObject gate = Fence(scene, "wood_plot_gate_bal", 2f, 400f, Req(scene, "Wood", 4), Req(scene, "BronzeNails", 2));
            Look(gate.transform, Plank(-1.05f, -0.95f));
            Look(gate.transform, Plank(0.95f, 1.05f));
            var leaf = new GameObject("door");
            leaf.transform.SetParent(gate.transform, false);
            leaf.transform.localPosition = new Vector3(-0.95f, 0f, 0f);
            leaf.AddComponent<Door>().m_name = "$piece_wooddoor";
            Look(leaf.transform, Plank(0f, 1.9f));
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_BalrondConstructions
    {
        private static void Postfix(ZNetScene __instance)
        {
            Launch.Build(__instance);
            GameObject hammer = __instance.GetPrefab("Hammer");
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            foreach (GameObject go in Launch.Prefabs)
            {
                if (!__instance.m_prefabs.Contains(go)) { __instance.m_prefabs.Add(go); }
                __instance.m_namedPrefabs[go.name.GetStableHashCode()] = go;
                if (table != null && !table.m_pieces.Contains(go)) { table.m_pieces.Add(go); }
            }
        }
    }
}
