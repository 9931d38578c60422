/*
 * Stand-in for the game's item database: the item prefabs of the catalogue (Prefabs.Items), found
 * by name.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    void Awake()
    {
        instance = this;
        m_items = Prefabs.Items();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}
