/*
 * Stand-in for the game's item component: an item prefab's data (its name token and stack size),
 * a stack of it in an inventory (ItemData: how many, and the item prefab it drops as), and an item
 * lying in the world, whose ItemData LoadFromZDO reads from the object's fields.
 */
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }
    }

    /// <summary>Reads the item's fields from the object (index -1: a dropped item's own fields).</summary>
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index)
    {
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
    }
}
