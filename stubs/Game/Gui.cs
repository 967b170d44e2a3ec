// Stand-in for the game's windows and HUD: Hud (the HUD and its build panel), Menu (the Escape
// menu), Minimap, StoreGui, TextInput, Console, Chat (speech over objects), MessageHud,
// InventoryGui with its InventoryGrids, GameCamera (the view and the mouse capture) and
// ZCursor (the mouse cursor). Nothing is drawn: they keep their state and print what they show.
using System.Collections.Generic;
using UnityEngine;

// The heads-up display.
public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public GameObject m_rootObject;
    public GameObject m_buildHud;
    public GameObject m_pieceSelectionWindow;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        UpdateBuild(Player.m_localPlayer, false);
    }

    // The build panel shows while the player holds a build tool.
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        m_buildHud.SetActive(player.InPlaceMode());
    }

    public void TogglePieceSelection()
    {
        m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
    }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_pieceSelectionWindow.activeSelf;
    }
}

// The game menu, toggled by Escape.
public class Menu : MonoBehaviour
{
    private static Menu m_instance;
    private bool m_visible;

    private void Awake()
    {
        m_instance = this;
    }

    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            m_visible = !m_visible;
        }
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_visible;
    }
}

// The map, the shop, the text entry box and the developer console: no action of this world opens
// them, so they stay closed.
public static class Minimap
{
    public static bool IsOpen()
    {
        return false;
    }
}

public static class StoreGui
{
    public static bool IsVisible()
    {
        return false;
    }
}

public static class TextInput
{
    public static bool IsVisible()
    {
        return false;
    }
}

public static class Console
{
    public static bool IsVisible()
    {
        return false;
    }
}

// The chat, and the lines that characters and objects say over their heads.
public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }

    // Every line said over an object, as printed.
    public readonly List<string> m_npcTexts = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    // Nobody types here.
    public bool HasFocus()
    {
        return false;
    }

    // Shows a line over the talker for ttl seconds: here it is recorded and printed.
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // The talker here is always a piece (the Ritual Chest), named by its piece name.
        string who = talker.GetComponent<Piece>().m_name;
        string line = "[over " + Localization.instance.Localize(who) + "] " + Localization.instance.Localize(topic) + ": " +
                      Localization.instance.Localize(text);
        m_npcTexts.Add(line);
        System.Console.WriteLine(line);
    }
}

// The messages shown on screen; Player.Message records and prints them.
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2
    }
}

// The inventory window: the player's grid and, when a container is open, the container's grid.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;

    // The container open in the window, if any.
    public Container m_currentContainer;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    // Opens the window on the player's inventory and a container (the host opens only chests).
    public void Show(Container container)
    {
        m_currentContainer = container;
        m_visible = true;
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        m_containerGrid.m_inventory = container.GetInventory();
        container.SetInUse(true);
    }

    public void Hide()
    {
        m_visible = false;
        // The window also closes with no container open.
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        m_containerGrid.m_inventory = null;
    }
}

// One grid of the inventory window.
public class InventoryGrid : MonoBehaviour
{
    internal Inventory m_inventory;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Drops `amount` of a dragged stack onto slot pos: an empty slot takes it, a stack of the same
    // kind takes what it can.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

// The view. The host aims it by setting its transform; LateUpdate captures the mouse.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public static bool InFreeFly()
    {
        return false;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    // The cursor is locked for playing and freed while a window is open.
    private void UpdateMouseCapture()
    {
        if (InventoryGui.IsVisible() || Menu.IsVisible())
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Visible = false;
        }
    }
}

// The mouse cursor.
public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.None;

    public static bool Visible { get; set; } = true;

    public static void Show()
    {
        Visible = true;
    }
}
