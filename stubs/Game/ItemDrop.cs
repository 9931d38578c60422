/*
 * Stand-in for the game's ItemDrop, an item lying in the world (and an item's prefab): its
 * ItemData, read from the object's fields by LoadFromZDO.
 */
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public int m_stack = 1;
    }

    public ItemData m_itemData = new();

    /// <summary>Reads the item's fields from the object (index -1: a dropped item's own fields).</summary>
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index)
    {
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
    }
}
