// Stand-in for the game's items and containers: ObjectDB (the item prefabs by name),
// ItemDrop with its ItemData and SharedData, Vector2i (a grid slot), Inventory (a grid of
// stacks) and Container (a piece that holds an inventory).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// The database of item prefabs, looked up by name.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Takes the other database's items (as when a world is entered from the main menu).
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
    }
}

// An item lying in the world, and the prefab that describes an item kind.
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // One stack of items: its own count and place, and the data shared by every item of its kind.
    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        // A separate stack of the same kind: m_shared stays shared.
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;

            // Set on build tools: the pieces they place.
            public PieceTable m_buildPieces;
        }
    }
}

// A slot of an inventory grid.
[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}

// A grid of item stacks. Every change calls m_onChanged.
public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width;
    private int m_height;

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    // How many items of that name the stacks hold together.
    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    // Adds the whole stack or nothing: first onto stacks of the same name, then into empty slots
    // (the item itself takes the first empty slot). False when it does not all fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0)
        {
            return false;
        }
        if (FreeRoomFor(item) < item.m_stack)
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left == 0)
            {
                break;
            }
            if (stack != item && stack.m_shared.m_name == item.m_shared.m_name)
            {
                int moved = Math.Min(left, Math.Max(0, item.m_shared.m_maxStackSize - stack.m_stack));
                stack.m_stack += moved;
                left -= moved;
            }
        }
        int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
        bool first = true;
        while (left > 0)
        {
            Vector2i slot;
            FindEmptySlot(out slot);
            ItemDrop.ItemData placed = first ? item : item.Clone();
            first = false;
            placed.m_stack = Math.Min(left, maxStack);
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return true;
    }

    // Adds `amount` items of a prefab, made as the game makes picked-up items.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    // Takes `amount` from that stack; an emptied stack leaves the grid.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    // Takes `amount` items of that name, from the first stacks that hold them.
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount > 0 && item.m_shared.m_name == name)
            {
                int taken = Math.Min(amount, item.m_stack);
                item.m_stack -= taken;
                amount -= taken;
                if (item.m_stack <= 0)
                {
                    m_inventory.Remove(item);
                }
            }
        }
        Changed();
    }

    // Moves a whole stack here, to wherever it fits.
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || item == null)
        {
            return;
        }
        Vector2i oldPos = item.m_gridPos;
        if (AddItem(item))
        {
            fromInventory.m_inventory.Remove(item);
            fromInventory.Changed();
        }
        else
        {
            item.m_gridPos = oldPos;
        }
    }

    // Moves `amount` of a stack into slot (x, y): into an empty slot, or onto a stack of the same
    // name there, up to its maximum. False when nothing could move.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        amount = Math.Min(amount, item.m_stack);
        bool fromHeld = fromInventory != null && fromInventory.ContainsItem(item);
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == item)
        {
            return true;
        }
        if (target == null)
        {
            if (amount == item.m_stack)
            {
                // The whole stack changes place.
                if (fromHeld)
                {
                    fromInventory.m_inventory.Remove(item);
                }
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
            }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = amount;
                part.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(part);
                item.m_stack -= amount;
            }
        }
        else if (target.m_shared.m_name == item.m_shared.m_name)
        {
            amount = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (amount <= 0)
            {
                return false;
            }
            target.m_stack += amount;
            item.m_stack -= amount;
            if (item.m_stack <= 0 && fromHeld)
            {
                fromInventory.m_inventory.Remove(item);
            }
        }
        else
        {
            return false;
        }
        Changed();
        if (fromInventory != null && fromInventory != this)
        {
            fromInventory.Changed();
        }
        return true;
    }

    // Moves every stack of the other inventory whose kind this one already holds. Returns the
    // number of items moved.
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (CountItems(item.m_shared.m_name) == 0)
            {
                continue;
            }
            int before = item.m_stack;
            MoveItemToThis(fromInventory, item);
            int after = fromInventory.ContainsItem(item) ? item.m_stack : 0;
            moved += before - after;
        }
        return moved;
    }

    // Puts a whole stack into a slot known to be empty (used by the grid's swap).
    internal void PlaceAt(ItemDrop.ItemData item, Vector2i pos)
    {
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
    }

    private void Changed()
    {
        if (m_onChanged != null)
        {
            m_onChanged();
        }
    }

    // Room for items of that kind: the free part of same-name stacks plus the empty slots.
    private int FreeRoomFor(ItemDrop.ItemData item)
    {
        int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = 0;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (stack != item && stack.m_shared.m_name == item.m_shared.m_name)
            {
                room += Math.Max(0, maxStack - stack.m_stack);
            }
        }
        int used = 0;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (stack != item && InGrid(stack.m_gridPos))
            {
                used++;
            }
        }
        room += Math.Max(0, m_width * m_height - used) * maxStack;
        return room;
    }

    private bool InGrid(Vector2i pos)
    {
        return pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height;
    }

    // The first empty slot, row by row.
    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
            }
        }
        slot = new Vector2i(-1, -1);
        return false;
    }

    // The stacks in one line (names as tokens), for saving into a ZDO or printing.
    internal string Describe()
    {
        StringBuilder text = new StringBuilder();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (text.Length > 0)
            {
                text.Append(", ");
            }
            text.Append(item.m_stack).Append(' ').Append(item.m_shared.m_name);
            text.Append(' ').Append(item.m_gridPos);
        }
        return text.ToString();
    }
}

// A piece that holds an inventory (a chest).
public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public bool m_autoDestroyEmpty;

    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;
    private uint m_lastRevision = uint.MaxValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.m_onDestroyed += OnDestroyed;
        }
    }

    // Reloads when the object's shared data changed since this container last saved or loaded.
    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastRevision)
        {
            Load();
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
    }

    // With one peer the inventory in memory is already the saved one: nothing to read.
    private bool Load()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_lastRevision = m_nview.GetZDO().DataRevision;
        }
        return true;
    }

    public string GetHoverText()
    {
        string text = m_name;
        if (m_inventory.NrOfItems() == 0)
        {
            text += " ( $piece_container_empty )";
        }
        text += "\n[<color=yellow><b>E</b></color>] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    // Using an item on a plain container does nothing.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void OnContainerChanged()
    {
        Save();
        if (m_autoDestroyEmpty && m_inventory.NrOfItems() == 0 && !m_inUse && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // Writes the contents into the object's shared data, as the game does on every change.
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set("items", m_inventory.Describe());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    // The piece broke: its contents drop on the ground (here, they are printed).
    private void OnDestroyed()
    {
        if (m_inventory.NrOfItems() > 0)
        {
            System.Console.WriteLine("[container] " + Localization.instance.Localize(m_name) + " destroyed, drops: " + Localization.instance.Localize(m_inventory.Describe()));
        }
    }
}
