// Stand-in for the game's building pieces: Piece and WearNTear.
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet, Display, Decor, Garland, Lantern, Leisure }
}

public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient, Ice, Timberwood }

    public MaterialType m_materialType;

    // Support per material: how much a piece carries and how much it loses per step.
    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        bool wood = m_materialType == MaterialType.Wood || m_materialType == MaterialType.HardWood;
        maxSupport = wood ? 100f : 1000f;
        minSupport = wood ? 10f : 100f;
        horizontalLoss = wood ? 0.2f : 0.5f;
        verticalLoss = wood ? 0.125f : 0.1f;
    }
}
