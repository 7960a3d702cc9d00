// Stand-in for the game's inventory screen (InventoryGui, InventoryGrid, UIInputHandler; the game is not on
// these machines): only what Clans calls. Nothing is drawn; the grids' slot elements and the take-all and
// stack-all buttons exist, and a click on them moves items between the player and the open container.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Gives a headless host an inventory screen whose slots react to clicks. UIInputHandler turns a
/// pointer-down into a left or right callback, InventoryGrid makes one element per slot of the
/// inventory it shows and maps a clicked element back to its position and item, and InventoryGui
/// owns the player and container grids and moves items between them. While the screen is visible,
/// Update rebuilds a grid only when its inventory or size changes, and Hide runs when there is no
/// local player. A plain or Shift click picks an item up into the drag fields. The next click adds
/// it at the clicked slot and removes it from its source only if the add succeeded and the two
/// inventories differ; either way the drag ends. A Ctrl click, and a right click on a container
/// slot, send the item straight to the other side.
/// </summary>
public class UIInputHandler : MonoBehaviour, IPointerDownHandler
{
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onRightDown;

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            m_onRightDown?.Invoke(this);
        }
        else if (eventData.button == PointerEventData.InputButton.Left)
        {
            m_onLeftDown?.Invoke(this);
        }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move
    }

    // One slot of the grid, a copy of m_elementPrefab.
    private sealed class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
    }

    public GameObject m_elementPrefab;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    private void Awake()
    {
        if (m_elementPrefab == null)
        {
            m_elementPrefab = new GameObject("Element", typeof(RectTransform));
            m_elementPrefab.SetActive(false);
            m_elementPrefab.transform.SetParent(transform, false);
            m_elementPrefab.AddComponent<UIInputHandler>();
            m_elementPrefab.AddComponent<UITooltip>();
        }
    }

    public Inventory GetInventory() => m_inventory;

    // Shows an inventory: one element per slot, built again when the inventory or its size changes.
    public void UpdateInventory(Inventory inventory)
    {
        int width = inventory != null ? inventory.GetWidth() : 0;
        int height = inventory != null ? inventory.GetHeight() : 0;
        if (inventory == m_inventory && m_elements.Count == width * height)
        {
            return;
        }
        m_inventory = inventory;
        foreach (Element element in m_elements)
        {
            Destroy(element.m_go);
        }
        m_elements.Clear();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, transform, false);
                go.SetActive(true);
                UIInputHandler handler = go.GetComponent<UIInputHandler>();
                handler.m_onLeftDown = OnLeftClick;
                handler.m_onRightDown = OnRightDown;
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go });
            }
        }
    }

    public Vector2i GetButtonPos(GameObject go)
    {
        Element element = m_elements.Find(e => e.m_go == go);
        return element != null ? element.m_pos : new Vector2i(-1, -1);
    }

    private ItemDrop.ItemData ItemAt(Vector2i pos) => m_inventory != null && pos.x >= 0 ? m_inventory.GetItemAt(pos.x, pos.y) : null;

    private void OnLeftClick(UIInputHandler element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        bool shift = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
        bool ctrl = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);
        m_onSelected?.Invoke(this, ItemAt(pos), pos, ctrl ? Modifier.Move : shift ? Modifier.Split : Modifier.Select);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightDown(UIInputHandler element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        m_onRightClick?.Invoke(this, ItemAt(pos), pos);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Toggle m_pvp;
    public Transform m_info;
    public Button m_repairButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public GameObject m_trophiesPanel;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    // The item being carried by the mouse, picked up from m_dragInventory.
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    private bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_container = (RectTransform)Child("Container").transform;
        m_playerGrid = Child("PlayerGrid").AddComponent<InventoryGrid>();
        m_containerGrid = Child("ContainerGrid").AddComponent<InventoryGrid>();
        foreach (InventoryGrid grid in new[] { m_playerGrid, m_containerGrid })
        {
            grid.m_onSelected = OnSelectedItem;
            grid.m_onRightClick = OnRightClickItem;
        }
        m_takeAllButton = Child("TakeAll").AddComponent<Button>();
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton = Child("StackAll").AddComponent<Button>();
        m_stackAllButton.onClick.AddListener(OnStackAll);
    }

    private GameObject Child(string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return go;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (!m_visible)
        {
            return;
        }
        if (Player.m_localPlayer == null)
        {
            Hide();
            return;
        }
        if (m_currentContainer == null && !ReferenceEquals(m_currentContainer, null))
        {
            m_currentContainer = null;
        }
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        m_containerGrid.UpdateInventory(m_currentContainer != null ? m_currentContainer.GetInventory() : null);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container != null && container != m_currentContainer)
        {
            CloseContainer();
            m_currentContainer = container;
            container.SetInUse(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        ClearDrag();
        CloseContainer();
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
    }

    private void ClearDrag()
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
        }
        m_dragGo = null;
        m_dragItem = null;
        m_dragInventory = null;
        m_dragAmount = 0;
    }

    private Inventory OtherInventory(InventoryGrid grid)
    {
        if (grid == m_playerGrid)
        {
            return m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        }
        return Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
    }

    private static void MoveItem(ItemDrop.ItemData item, Inventory from, Inventory to, Vector2i? pos = null)
    {
        if (item != null && from != null && to != null && from != to && (pos.HasValue ? to.AddItem(item, pos.Value) : to.AddItem(item)))
        {
            from.RemoveItem(item);
        }
    }

    // A click on a slot: drops the carried item there, sends the item to the other side (Move), or picks it up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragGo != null)
        {
            MoveItem(m_dragItem, m_dragInventory, grid.GetInventory(), pos);
            ClearDrag();
            return;
        }
        if (item == null)
        {
            return;
        }
        if (mod == InventoryGrid.Modifier.Move)
        {
            MoveItem(item, grid.GetInventory(), OtherInventory(grid));
            return;
        }
        m_dragGo = new GameObject("DragItem");
        m_dragItem = item;
        m_dragInventory = grid.GetInventory();
        m_dragAmount = item.m_stack;
    }

    // A right click uses the item; using and equipping are the player's, so on a container item it
    // is taken into the player's inventory instead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (grid == m_containerGrid)
        {
            MoveItem(item, grid.GetInventory(), OtherInventory(grid));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        Inventory from = m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        if (from == null || Player.m_localPlayer == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
        {
            MoveItem(item, from, Player.m_localPlayer.GetInventory());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.StackAll();
        }
    }
}
