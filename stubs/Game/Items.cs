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
            m_itemByHash[item.name.GetStableHashCode()] = item;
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
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width;
    private int m_height;

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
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
        int maxStack = item.m_shared.m_maxStackSize;
        if (FreeRoomFor(item) < item.m_stack)
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (stack.m_shared.m_name == item.m_shared.m_name)
            {
                int moved = Math.Min(left, maxStack - stack.m_stack);
                stack.m_stack += moved;
                left -= moved;
            }
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData placed = first ? item : item.Clone();
            first = false;
            placed.m_stack = Math.Min(left, maxStack);
            placed.m_gridPos = EmptySlot();
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return true;
    }

    // Adds `amount` items of a prefab, made as the game makes picked-up items.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes `amount` from that stack; an emptied stack leaves the grid.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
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
        if (AddItem(item))
        {
            fromInventory.m_inventory.Remove(item);
            fromInventory.Changed();
        }
    }

    // Moves `amount` of a stack into slot (x, y): into an empty slot, or onto a stack of the same
    // name there, up to its maximum. False outside the grid or when the slot holds another kind.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == null)
        {
            target = item.Clone();
            target.m_stack = 0;
            target.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(target);
        }
        else if (target.m_shared.m_name != item.m_shared.m_name)
        {
            return false;
        }
        amount = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
        target.m_stack += amount;
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            fromInventory.m_inventory.Remove(item);
        }
        Changed();
        fromInventory.Changed();
        return true;
    }

    // Moves every stack of the other inventory whose kind this one already holds. Returns the
    // number of items moved.
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            int count = item.m_stack;
            if (CountItems(item.m_shared.m_name) > 0)
            {
                MoveItemToThis(fromInventory, item);
                moved += fromInventory.ContainsItem(item) ? 0 : count;
            }
        }
        return moved;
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
        int maxStack = item.m_shared.m_maxStackSize;
        int room = (m_width * m_height - m_inventory.Count) * maxStack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (stack.m_shared.m_name == item.m_shared.m_name)
            {
                room += maxStack - stack.m_stack;
            }
        }
        return room;
    }

    // The first empty slot, row by row (AddItem has checked that there is one).
    private Vector2i EmptySlot()
    {
        int x = 0;
        int y = 0;
        while (GetItemAt(x, y) != null)
        {
            x++;
            if (x == m_width)
            {
                x = 0;
                y++;
            }
        }
        return new Vector2i(x, y);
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
    // No container of this world is emptied away; the flag is only set.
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
        GetComponent<WearNTear>().m_onDestroyed += OnDestroyed;
    }

    // Reloads when the object's shared data changed since this container last saved or loaded.
    private void Update()
    {
        if (m_nview.GetZDO().DataRevision != m_lastRevision)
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
        m_lastRevision = m_nview.GetZDO().DataRevision;
        return true;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>E</b></color>] $piece_container_open");
    }

    // Using an item on a plain container does nothing.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    // Writes the contents into the object's shared data, as the game does on every change.
    private void OnContainerChanged()
    {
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
