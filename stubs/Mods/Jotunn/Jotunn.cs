// Stand-in for the Jotunn mod library: its plugin, its piece manager, which hands out custom build-menu categories by name,
// and its synchronization manager's admin flag.
using System.Collections.Generic;
using BepInEx;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2")]
    public partial class Main : BaseUnityPlugin { }
}

namespace Jotunn.Managers
{
    public partial class PieceManager
    {
        private static PieceManager s_instance;
        public static PieceManager Instance { get { return s_instance ?? (s_instance = new PieceManager()); } }

        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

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
