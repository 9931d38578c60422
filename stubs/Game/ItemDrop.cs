/*
 * Stand-in for the game's item component: an item prefab's data (its name token and stack size),
 * and a stack of it in an inventory (ItemData: how many, and the item prefab it drops as).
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
}
