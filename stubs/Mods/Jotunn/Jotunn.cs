// Stand-in for the Jotunn mod library: its plugin, its piece manager, which hands out custom build-menu categories by name
// and shows them by that name in the game's build menu, and its synchronization manager's admin flag.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2")]
    public partial class Main : BaseUnityPlugin
    {
        private void Awake() { new Harmony("com.jotunn.jotunn").PatchAll(typeof(Main).Assembly); }
    }

    [HarmonyPatch(typeof(BuildUi), "SelectPieceList")]
    internal static class BuildUi_SelectPieceList_Names
    {
        private static void Postfix(BuildUi __instance)
        {
            foreach (BuildUiTagButton b in __instance.m_tagButtons)
            {
                foreach (KeyValuePair<string, Piece.PieceCategory> c in Managers.PieceManager.Instance.m_categories)
                {
                    if ((int)c.Value == b.m_tagId) { b.m_displayName = c.Key; }
                }
            }
        }
    }
}

namespace Jotunn.Managers
{
    public partial class PieceManager
    {
        private static PieceManager s_instance;
        public static PieceManager Instance { get { return s_instance ?? (s_instance = new PieceManager()); } }

        internal readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        // A new name gets the next id after the game's own categories; a known name keeps its id.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            Piece.PieceCategory cat;
            if (!m_categories.TryGetValue(name, out cat))
            {
                cat = Piece.PieceCategory.Max + 1 + m_categories.Count;
                m_categories[name] = cat;
            }
            return cat;
        }

        public Piece.PieceCategory? GetPieceCategory(string name)
        {
            Piece.PieceCategory cat;
            return m_categories.TryGetValue(name, out cat) ? cat : (Piece.PieceCategory?)null;
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public bool PlayerIsAdmin { get; private set; }
    }
}
