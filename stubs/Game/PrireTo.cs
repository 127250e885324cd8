// Stand-in for the game's build-piece tables, the build menu's usage filter, the HUD's piece info and item tooltips.
using System;
using System.Collections.Generic;
using UnityEngine;

// The build menu's "by usage" listing: the available pieces that carry the selected usage tag.
public partial class ByUsagePieceList
{
    public ByUsagePieceList(string name) { }

    public void GetAvailablePiecesWithTag(int selectedTag, PieceTable table, List<Piece> result)
    {
        Array tags = Enum.GetValues(typeof(Piece.UsageTagFlags));
        if (selectedTag < 0 || selectedTag >= tags.Length) { return; }
        var tag = (Piece.UsageTagFlags)tags.GetValue(selectedTag);
        foreach (Piece p in table.m_availablePieces)
        {
            if (p != null && (p.m_usage & tag) != 0) { result.Add(p); }
        }
    }
}

public partial class Player
{
    public PieceTable m_buildPieces;
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) { m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, false); }
    }
}

public partial class Hud
{
    public static Hud instance;
    public UnityEngine.UI.Text m_pieceDescription;

    public void Awake()
    {
        instance = this;
        m_pieceDescription = gameObject.AddComponent<UnityEngine.UI.Text>();
        m_buildUi = gameObject.AddComponent<BuildUi>();
        SetupPieceHealth();
    }

    public void SetupPieceInfo(Piece piece) { m_pieceDescription.text = piece != null ? piece.m_description : ""; }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public string GetTooltip(int stackOverride = -1) { return GetTooltip(this, m_quality, false, 0f, stackOverride); }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            // Only the shared description comes back here, and the quality, crafting, world level
            // and stack arguments are ignored; the game's tooltip also lists the item's stats.
            return item.m_shared.m_description;
        }
    }
}
