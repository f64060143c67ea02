// Stand-in for the game's Inventory, InventoryGrid, InventoryElement and InventoryGui: a grid
// of stacks with placement, moves and weight; a drawn grid with one element per slot in storage
// order; and the inventory window that picks up, drops and uses items.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width;
    private int m_height;
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public float GetTotalWeight() => m_totalWeight;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    public void SetHeight(int height)
    {
        m_height = height;
        Changed(false, true);
    }

    /// <summary>
    /// The first free slot, row by row from the top or from the bottom; (-1,-1) when full.
    /// </summary>
    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                    return new Vector2i(x, y);
            }
        }

        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// Tops up stacks of the same kind first, then puts the rest in the first free slot.
    /// Nothing is added unless the whole amount fits.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int room = m_inventory.Where(existing => existing.IsSameType(item))
            .Sum(existing => existing.m_shared.m_maxStackSize - existing.m_stack);
        Vector2i slot = FindEmptySlot(true);
        if (room < item.m_stack && slot.x < 0)
            return false;

        foreach (ItemDrop.ItemData existing in m_inventory.Where(existing => existing.IsSameType(item)).ToList())
        {
            int moved = Math.Min(item.m_stack, existing.m_shared.m_maxStackSize - existing.m_stack);
            existing.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0)
                break;
        }

        if (item.m_stack > 0)
        {
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }

        Changed(true, true);
        return true;
    }

    /// <summary>
    /// Puts an amount of the item at a slot: onto a stack of the same kind with room, or into an
    /// empty slot (the item itself when the whole stack goes, else a copy).
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck)
    {
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height))
            return false;

        ItemDrop.ItemData existing = GetItemAt(x, y);
        if (existing != null)
        {
            if (!existing.IsSameType(item) || existing.m_stack + amount > existing.m_shared.m_maxStackSize)
                return false;
            existing.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData placed = amount == item.m_stack ? item : item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }

        Changed(true, true);
        return true;
    }

    /// <summary>
    /// Moves an amount of an item from an inventory (maybe this one) to a slot here.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0 || amount > item.m_stack)
            return false;

        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == item)
            return true;

        if (target == null && fromInventory == this && amount == item.m_stack)
        {
            item.m_gridPos = new Vector2i(x, y);
            Changed(false, true);
            return true;
        }

        if (!AddItem(item, amount, x, y, false))
            return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>
    /// Everything of the other inventory that fits comes here, placed as new items are.
    /// </summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            ItemDrop.ItemData copy = item.Clone();
            if (AddItem(copy))
                fromInventory.RemoveItem(item);
        }
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Remove(item))
            Changed(true, true);
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        Changed(true, true);
    }

    /// <summary>
    /// Called after every change: the weight is summed again and listeners are told.
    /// </summary>
    public void Changed(bool weightChanged, bool itemsChanged)
    {
        if (weightChanged)
            m_totalWeight = m_inventory.Sum(item => item.GetWeight());
        if (itemsChanged)
            m_onChanged?.Invoke();
    }
}

public class InventoryElement : MonoBehaviour
{
    public TMP_Text m_amount;
    public TMP_Text m_name;
    public Vector2i m_pos;

    public RectTransform GetElementRectTransform() => transform as RectTransform;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move
    }

    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public Inventory GetInventory() => m_inventory;
    public List<InventoryElement> GetElements() => m_elements;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>
    /// One element per slot, placed in storage order from the top left, showing what lies there.
    /// </summary>
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        while (m_elements.Count > width * height)
        {
            Destroy(m_elements[m_elements.Count - 1].gameObject);
            m_elements.RemoveAt(m_elements.Count - 1);
        }

        while (m_elements.Count < width * height)
            m_elements.Add(CreateElement());

        for (int index = 0; index < m_elements.Count; index++)
        {
            InventoryElement element = m_elements[index];
            element.m_pos = new Vector2i(index % width, index / width);
            element.GetElementRectTransform().anchoredPosition = new Vector2(element.m_pos.x * m_elementSpace, -element.m_pos.y * m_elementSpace);
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_name.text = item == null ? "" : item.m_shared.m_name;
            element.m_amount.text = item != null && item.m_stack > 1 ? item.m_stack.ToString() : "";
        }

        m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * m_elementSpace);
    }

    private InventoryElement CreateElement()
    {
        GameObject gameObject = new GameObject("element", typeof(RectTransform));
        RectTransform rect = (RectTransform)gameObject.transform;
        rect.SetParent(m_gridRoot, false);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(m_elementSpace - 6f, m_elementSpace - 6f);
        InventoryElement element = gameObject.AddComponent<InventoryElement>();
        element.m_amount = CreateText(rect, "amount");
        element.m_name = CreateText(rect, "name");
        return element;
    }

    private static TMP_Text CreateText(Transform parent, string name)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(TMP_Text));
        gameObject.transform.SetParent(parent, false);
        TMP_Text text = gameObject.GetComponent<TMP_Text>();
        text.fontSize = 14f;
        return text;
    }

    /// <summary>
    /// The slot of a button, read from where it is drawn in the grid.
    /// </summary>
    public Vector2i GetButtonPos(GameObject go)
    {
        InventoryElement element = m_elements.Find(each => each.gameObject == go);
        if (element == null)
            return new Vector2i(-1, -1);

        Vector2 drawn = element.GetElementRectTransform().anchoredPosition;
        return new Vector2i((int)Math.Round(drawn.x / m_elementSpace), (int)Math.Round(-drawn.y / m_elementSpace));
    }

    public Vector2i GetElementPos(InventoryElement element) => GetButtonPos(element.gameObject);

    /// <summary>
    /// A click on an element selects its slot (picking up or putting down).
    /// </summary>
    public void OnLeftClick(InventoryElement element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select);
    }

    public void OnRightClick(InventoryElement element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }

    /// <summary>
    /// Puts a held item down at a slot: moved, stacked, or swapped with a different item there.
    /// </summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item)
            return true;

        if (target != null && fromInventory == m_inventory && amount == item.m_stack &&
            (!target.IsSameType(item) || target.m_stack + amount > target.m_shared.m_maxStackSize))
        {
            target.m_gridPos = item.m_gridPos;
            item.m_gridPos = pos;
            m_inventory.Changed(false, true);
            return true;
        }

        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public float m_playerHeight = 340f;
    public float m_invGridHeight = 70f;
    private bool m_visible;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;

    /// <summary>
    /// Builds the window: a canvas with the player panel holding the grid.
    /// </summary>
    private void Awake()
    {
        instance = this;
        GameObject canvas = Game.CreateCanvas("InventoryCanvas");
        transform.SetParent(canvas.transform, false);
        m_player = Game.CreateRect("Player", transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), new Vector2(600f, m_playerHeight));
        RectTransform gridRoot = Game.CreateRect("PlayerGrid", m_player, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -20f), new Vector2(-20f, 4 * m_invGridHeight));
        gridRoot.pivot = new Vector2(0.5f, 1f);
        m_playerGrid = gridRoot.gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_gridRoot = gridRoot;
        m_playerGrid.m_elementSpace = m_invGridHeight;
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
    }

    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null)
            UpdateInventory(Player.m_localPlayer);
    }

    public void Show()
    {
        m_visible = true;
    }

    private void UpdateInventory(Player player)
    {
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    /// <summary>
    /// With nothing held, the clicked item is picked up; with an item held, it is put down at
    /// the clicked slot, or goes back to where it was.
    /// </summary>
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            m_dragItem = null;
            m_dragInventory = null;
            return;
        }

        if (item == null)
            return;

        m_dragItem = item;
        m_dragInventory = grid.GetInventory();
        m_dragAmount = item.m_stack;
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null)
            Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }
}
