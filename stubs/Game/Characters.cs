// Stand-in for the game's characters: Character (health), Humanoid (inventory and the item in
// hand), Player (the local player: messages, known pieces, building with a tool in hand) and
// PlayerController (reads the player's input).
using System.Collections.Generic;
using UnityEngine;

// A living being.
public class Character : MonoBehaviour
{
    private float m_health = 25f;

    // Zero or less kills (the host uses it to let the player die).
    public void SetHealth(float health)
    {
        m_health = health;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }
}

// A character with an inventory and an item in the right hand.
public class Humanoid : Character
{
    private Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;

    protected virtual void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    // Takes an item of the inventory in hand.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        return true;
    }

    // Puts away the item in hand.
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = null;
    }
}

// The player. With a build tool in hand, Attack places the piece selected in the tool's table.
public class Player : Humanoid
{
    public static Player m_localPlayer;

    // What the player was shown by Message, localized, oldest first.
    public readonly List<string> m_messages = new List<string>();

    // The m_name tokens of the pieces the player can build.
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    private readonly long m_playerID = 1001L;
    private PieceTable m_buildPieces;
    private GameObject m_placementGhost;
    private GameObject m_placementMarkerInstance;

    // How far the player can aim a piece.
    private const float PlaceRange = 50f;

    private void Update()
    {
        // A new tool in hand lists its pieces anew.
        PieceTable table = GetBuildTable();
        if (table != m_buildPieces)
        {
            m_buildPieces = table;
            if (table != null)
            {
                UpdateAvailablePiecesList();
            }
        }
        bool takeInput = TakeInput();
        UpdatePlacement(takeInput, Time.deltaTime);
        UpdatePlacementGhost(false);
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public void AddKnownPiece(Piece piece)
    {
        m_knownRecipes.Add(piece.m_name);
    }

    // Shows a message: localized, recorded and printed.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        string text = Localization.instance.Localize(msg);
        m_messages.Add(text);
        System.Console.WriteLine("[centre] " + text);
    }

    public bool InCutscene()
    {
        return false;
    }

    public bool IsTeleporting()
    {
        return false;
    }

    // No input reaches the player while a game window is open (the others never open here).
    private bool TakeInput()
    {
        return !(InventoryGui.IsVisible() || Menu.IsVisible());
    }

    // The build table of the tool in hand, if any.
    private PieceTable GetBuildTable()
    {
        return m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
    }

    internal bool InPlaceMode()
    {
        return GetBuildTable() != null;
    }

    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput)
        {
            return;
        }
        if (ZInput.GetButtonDown("BuildMenu"))
        {
            Hud.instance.TogglePieceSelection();
            return;
        }
        if (Hud.IsPieceSelectionVisible() || !ZInput.GetButtonDown("Attack"))
        {
            return;
        }
        Piece piece = GetBuildTable().GetSelectedPiece();
        Vector3 point;
        if (piece != null && AimPoint(out point))
        {
            PlacePiece(piece, point, Quaternion.identity);
        }
    }

    // Builds the piece (the only one placed here, the Ritual Chest, is free) and plays its place
    // effect.
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject built = Instantiate(piece.gameObject, pos, rot);
        built.GetComponent<Piece>().SetCreator(GetPlayerID());
        piece.m_placeEffect.Create(pos, rot, built.transform, 1f);
        return true;
    }

    // The ghost shows where the selected piece would go.
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = InPlaceMode() ? GetBuildTable().GetSelectedPiece() : null;
        Vector3 point;
        if (piece == null || Hud.IsPieceSelectionVisible() || !AimPoint(out point))
        {
            if (m_placementGhost != null)
            {
                m_placementGhost.SetActive(false);
            }
            if (m_placementMarkerInstance != null)
            {
                m_placementMarkerInstance.SetActive(false);
            }
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != piece.gameObject.name)
        {
            SetupPlacementGhost();
        }
        if (m_placementMarkerInstance == null)
        {
            m_placementMarkerInstance = new GameObject("placemarker");
        }
        m_placementGhost.transform.position = point;
        m_placementGhost.SetActive(true);
        m_placementMarkerInstance.transform.position = point;
        m_placementMarkerInstance.SetActive(true);
    }

    // Lists the tool's pieces that the player knows (src/ calls it too, when it selects the chest).
    private void UpdateAvailablePiecesList()
    {
        GetBuildTable().UpdateAvailable(m_knownRecipes, this, false, false);
    }

    // A plain object named after the selected piece stands for its ghost (src/ calls it too).
    private void SetupPlacementGhost()
    {
        Destroy(m_placementGhost);
        m_placementGhost = new GameObject(GetBuildTable().GetSelectedPiece().gameObject.name);
        m_placementGhost.SetActive(false);
    }

    // The point the camera aims at on pieces or terrain.
    private bool AimPoint(out Vector3 point)
    {
        Transform eye = GameCamera.instance.transform;
        RaycastHit hit;
        bool aimed = Physics.Raycast(eye.position, eye.forward, out hit, PlaceRange, LayerMask.GetMask("piece", "terrain"), QueryTriggerInteraction.Ignore);
        point = hit.point;
        return aimed;
    }
}

// Turns the player's input into movement; the world does not simulate movement.
public class PlayerController : MonoBehaviour
{
    // The player stays where the host puts it: the input is read and nothing moves.
    private void Update()
    {
        TakeInput();
    }

    private bool TakeInput()
    {
        return !(InventoryGui.IsVisible() || Menu.IsVisible());
    }
}
