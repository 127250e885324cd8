// Stand-in for the game members that the in-game self-test runner (SelvaVo.AutoTest) reaches.
using System.Collections.Generic;
using UnityEngine;

public partial class Plant
{
    public float m_growTimeMax = 10f;
    public bool m_needCultivatedGround;
}

public partial class Chair
{
    public string m_attachAnimation = "";
    public Vector3 m_detachOffset;
}

public partial class PrivateArea
{
    public EffectList m_flashEffect = new EffectList();
}

public partial class Procreation
{
    public float m_totalCheckRange = 10f, m_partnerCheckRange = 3f, m_pregnancyChance = 0.5f, m_pregnancyDuration = 10f;
}

public partial class Humanoid
{
    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) { UnequipItem(item, false); }
    }
}

public partial class Player
{
    public Transform m_eye;

    /// <summary>
    /// showText is ignored in this stub, so no heal text appears, unlike the game.
    /// </summary>
    public void Heal(float hp, bool showText = true) { SetHealth(GetHealth() + hp); }
    public bool SetSelectedPiece(Piece p)
    {
        m_selectedPiece = p;
        if (p == null) { return false; }
        if (m_buildPieces != null) { m_buildPieces.SetSelected(p); }
        SetupPlacementGhost();
        return true;
    }
    /// <summary>
    /// Only the position moves to the attach point here and the other arguments are ignored, while
    /// the game also attaches the player and plays the animation.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (attachPoint != null) { transform.position = attachPoint.position; }
    }
}

public partial class Inventory
{
    public bool CanAddItem(GameObject prefab, int stack = -1) { ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null; return drop != null && CanAddItem(drop.m_itemData, stack); }
}

public partial class Game
{
    public static float m_playerDamageRate = 1f, m_staminaRate = 1f, m_durabilityRate = 1f;
    public int m_forcePlayers;
    public static bool s_paused;

    public static bool IsPaused() { return s_paused; }
    public static void Unpause() { s_paused = false; }
    public void SetForcePlayerDifficulty(int players) { m_forcePlayers = players; }
}

public partial class Menu
{
    public static bool IsActive() { return IsVisible(); }
    public void Hide() { }
}

public partial class StoreGui
{
    public static StoreGui instance;
    public void Hide() { }
}

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    /// <summary>
    /// Always false in this stub, whereas the game reports whether the text viewer is open.
    /// </summary>
    public bool IsVisible() { return false; }
    public void Hide() { }
}

public static partial class UnifiedPopup
{
    /// <summary>
    /// Always false here, unlike the game, where it reports whether a popup is showing.
    /// </summary>
    public static bool IsVisible() { return false; }
    public static void Pop() { }
}

public partial class Hud
{
    public static void HidePieceSelection() { if (instance != null) { instance.m_pieceSelectionVisible = false; } }
    public void TogglePieceSelection() { m_pieceSelectionVisible = !m_pieceSelectionVisible; }
}

public partial class BuildUi : MonoBehaviour { }
public partial class BuildUiTagButton : MonoBehaviour { public string m_displayName = ""; public int m_tagId; }

public partial class MonsterAI
{
    public bool m_alerted;
    public void Alert() { m_alerted = true; }
}

public partial class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];
    public partial class EffectData { public GameObject m_prefab; }
}

public partial class Projectile
{
    public float m_aoe;
}

public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
}

public partial class Piece
{
    public bool IsCreator() { return Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID(); }
}

public static partial class Utils
{
    public static Camera GetMainCamera() { return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null; }
}

public partial class Ship
{
    public void Forward() { if (m_speed < Speed.Full) { m_speed++; } }
    public float GetSpeed() { return m_body != null ? Vector3.Dot(m_body.velocity, transform.forward) : 0f; }
}

public partial class FejdStartup
{
    // The start screen coming up (the self-test runner's menu hook).
    public void Start() { }

    // The host boots the world itself after the menu scene; here starting it only records the wish.
    public bool m_worldStartRequested;
    public void OnWorldStart() { m_worldStartRequested = true; }
}
