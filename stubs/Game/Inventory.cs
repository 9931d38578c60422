/*
 * Stand-in for the game's inventory: up to width x height stacks of items, each at most its item's
 * stack size, saved to and loaded from a ZPackage (the data version, then each stack's item prefab
 * name, size, durability, quality and cheat mark), as a chest keeps its items in its ZDO.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds the amount of the item, topping up its stacks first; false, and nothing added, when it does not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        var stacks = m_inventory.Where(i => i.m_dropPrefab == prefab).ToList();
        int room = stacks.Sum(i => shared.m_maxStackSize - i.m_stack) + (m_width * m_height - m_inventory.Count) * shared.m_maxStackSize;
        if (amount > room) return false;
        foreach (var item in stacks)
        {
            int added = Mathf.Min(amount, shared.m_maxStackSize - item.m_stack);
            item.m_stack += added;
            amount -= added;
        }
        for (; amount > 0; amount -= shared.m_maxStackSize)
            m_inventory.Add(new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = prefab, m_stack = Mathf.Min(amount, shared.m_maxStackSize) });
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_cheated);
        }
    }

    /// <summary>Replaces the items with those saved; an item the game does not know is dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        var version = (Version.Item)pkg.ReadInt();
        for (int n = pkg.ReadUShort(); n > 0; n--)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = new ItemDrop.ItemData();
            ItemDrop.ItemData.Load(pkg, item, version);
            if (!prefab) continue;
            item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
    }
}
