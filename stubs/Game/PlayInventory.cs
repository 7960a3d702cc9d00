// Stand-in for the game's Inventory (the game is not on these machines): only what Clans calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public Action m_onChanged;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    /// <summary>
    /// The bkg sprite is ignored in this stub; the game's Inventory keeps it as the grid's
    /// background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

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

    public bool HaveItem(string name) => CountItems(name) > 0;

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0)
        {
            stack = item.m_stack;
        }
        return stack <= FreeRoomFor(item);
    }

    // Fills matching stacks first, then empty cells (row by row).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item))
        {
            return false;
        }
        int left = MergeIntoStacks(item, item.m_stack);
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        while (left > 0 && FindEmptySlot(out Vector2i cell))
        {
            ItemDrop.ItemData placed = left <= max ? item : item.Clone();
            placed.m_stack = Math.Min(left, max);
            left -= placed.m_stack;
            placed.m_gridPos = cell;
            m_inventory.Add(placed);
        }
        Changed();
        return left <= 0;
    }

    // Into one cell: an empty one, or a stack of the same kind with room for all of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        bool added = Place(item, item.m_stack, pos.x, pos.y);
        if (added)
        {
            Changed();
        }
        return added;
    }

    // Moves amount of the item into cell (x, y); notify false keeps the change callback quiet (Load).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify)
    {
        bool added = Place(item, amount, x, y);
        if (added && notify)
        {
            Changed();
        }
        return added;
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

    // Takes amount of the named item, smallest stacks first.
    public void RemoveItem(string name, int amount)
    {
        List<ItemDrop.ItemData> stacks = m_inventory.FindAll(i => i.m_shared.m_name == name);
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in stacks)
        {
            if (amount <= 0)
            {
                break;
            }
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Moves the other inventory's items of kinds this one already holds into it; returns how many moved.
    public int StackAll(Inventory fromInventory, bool message)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_equipped || !m_inventory.Exists(i => i.m_shared.m_name == item.m_shared.m_name))
            {
                continue;
            }
            int fit = Math.Min(item.m_stack, FreeRoomFor(item));
            if (fit <= 0)
            {
                continue;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = fit;
            if (AddItem(part))
            {
                fromInventory.RemoveItem(item, fit);
                moved += fit;
            }
        }
        if (message && moved > 0 && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
        }
        return moved;
    }

    // Version, item count (ushort), then each item's record (ItemDrop.ItemData.Save).
    public void Save(ZPackage pkg)
    {
        // This record layout belongs to the stub; the game's Inventory writes its item count as an
        // int and names each item by its prefab name, not a hash.
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            item.Save(pkg);
        }
    }

    // Rebuilds the inventory item by item through AddItem; items whose prefab ObjectDB lacks are dropped.
    public void Load(ZPackage pkg)
    {
        Version.Item version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (int hash, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(pkg, version);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Debug.LogWarning("Inventory " + m_name + ": no item prefab with hash " + hash + ", item left out");
                continue;
            }
            item.m_shared = drop.m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            if (!AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, false))
            {
                AddItem(item);
            }
        }
        Changed();
    }

    private void Changed()
    {
        m_onChanged?.Invoke();
    }

    private int FreeRoomFor(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.StandInStacksWith(other))
            {
                room += Math.Max(0, max - other.m_stack);
            }
        }
        return room;
    }

    private int MergeIntoStacks(ItemDrop.ItemData item, int amount)
    {
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.StandInStacksWith(other))
            {
                int fit = Math.Min(amount, other.m_shared.m_maxStackSize - other.m_stack);
                if (fit > 0)
                {
                    other.m_stack += fit;
                    amount -= fit;
                }
            }
        }
        return amount;
    }

    private bool Place(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData placed = amount == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
            return true;
        }
        if (!item.StandInStacksWith(there) || there.m_stack + amount > there.m_shared.m_maxStackSize)
        {
            return false;
        }
        there.m_stack += amount;
        return true;
    }

    private bool FindEmptySlot(out Vector2i cell)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    cell = new Vector2i(x, y);
                    return true;
                }
            }
        }
        cell = default;
        return false;
    }
}
