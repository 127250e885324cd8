// Stand-in for the Balrond Furniture Reborn mod: its 4 m wood ladder on the Hammer, added as the game wakes its registries.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BalrondFurnitureReborn
{
    [BepInPlugin("balrond.astafaraios.BalrondFurnitureReborn", "BalrondFurnitureReborn", "1.0.0")]
    public class Launch : BaseUnityPlugin
    {
        internal static GameObject Ladder;

        private void Awake() { new Harmony("balrond.astafaraios.BalrondFurnitureReborn").PatchAll(typeof(Launch).Assembly); }

        // Two rails and four rungs, each a box, 4 m high; the climb target at the top.
        internal static GameObject Build(ZNetScene scene)
        {
            if (Ladder != null) { return Ladder; }
            // The ladder is made in code as one untextured mesh, while the mod loads its pieces
            // from an asset bundle.
            var holder = new GameObject("BalrondFurnitureReborn");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            var go = new GameObject("ladder_wood_4m_bal");
            go.transform.SetParent(holder.transform, false);
            Piece p = go.AddComponent<Piece>();
            p.m_name = "$piece_ladder_wood_4m_bal";
            p.m_resources = new[] { new Piece.Requirement { m_resItem = scene.GetPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 4 } };
            go.AddComponent<WearNTear>().m_health = 400f;
            var target = new GameObject("target");
            target.transform.SetParent(go.transform, false);
            target.transform.localPosition = new Vector3(0f, 10f / 3f, -0.4f);
            go.AddComponent<global::Ladder>().m_targetPos = target.transform;
            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Boxes();
            model.AddComponent<MeshRenderer>();
            foreach (float y in new[] { 0f, 4f })
            {
                var snap = new GameObject("_snappoint");
                snap.tag = "snappoint";
                snap.transform.SetParent(go.transform, false);
                snap.transform.localPosition = new Vector3(0f, y, 0f);
            }
            Ladder = go;
            return go;
        }

        private static Mesh Boxes()
        {
            var v = new System.Collections.Generic.List<Vector3>();
            var t = new System.Collections.Generic.List<int>();
            void Box(Vector3 a, Vector3 b)
            {
                int o = v.Count;
                for (int i = 0; i < 8; i++) { v.Add(new Vector3((i & 1) == 0 ? a.x : b.x, (i & 2) == 0 ? a.y : b.y, (i & 4) == 0 ? a.z : b.z)); }
                t.AddRange(new[] { o, o + 2, o + 1, o + 1, o + 2, o + 3, o + 4, o + 5, o + 6, o + 5, o + 7, o + 6 });
            }
            Box(new Vector3(-0.3f, 0f, -0.05f), new Vector3(-0.25f, 4f, 0.05f));
            Box(new Vector3(0.25f, 0f, -0.05f), new Vector3(0.3f, 4f, 0.05f));
            for (int r = 1; r <= 4; r++) { Box(new Vector3(-0.25f, r * 0.8f - 0.02f, -0.02f), new Vector3(0.25f, r * 0.8f + 0.02f, 0.02f)); }
            var m = new Mesh { name = "ladder_wood_4m" };
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            return m;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_BalrondFurnitureReborn
    {
        private static void Postfix(ZNetScene __instance)
        {
            GameObject go = Launch.Build(__instance);
            if (!__instance.m_prefabs.Contains(go)) { __instance.m_prefabs.Add(go); }
            __instance.m_namedPrefabs[go.name.GetStableHashCode()] = go;
            GameObject hammer = __instance.GetPrefab("Hammer");
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table != null && !table.m_pieces.Contains(go)) { table.m_pieces.Add(go); }
        }
    }
}
