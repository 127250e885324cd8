// Build staging only: other parts' own classes that PrireTo (ModSplit, ArchTabTest, ModLabelsTest) reads,
// until their files come in. Each entry goes when the file that declares it comes into the build.
using System.Collections.Generic;
using UnityEngine;

namespace CalvaTec
{
    internal static partial class LadderSix
    {
        internal static bool Enabled { get { return false; } }
        // The build table that holds the piece.
        internal static PieceTable TableOf(UnityEngine.GameObject orig)
        {
            if (ObjectDB.instance == null || orig == null) return null;
            foreach (UnityEngine.GameObject g in ObjectDB.instance.m_items)
            {
                ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                PieceTable t = d != null ? d.m_itemData.m_shared.m_buildPieces : null;
                if (t != null && t.m_pieces.Contains(orig)) return t;
            }
            return null;
        }
    }
}


