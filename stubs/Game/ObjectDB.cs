/*
 * Stand-in for the game's item database: the item prefabs (those of the scene's catalogue with an
 * ItemDrop), by name and by hash, the catalogue's recipes and status effects.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();

    void Awake()
    {
        instance = this;
        m_items = ZNetScene.instance.m_prefabs.Where(p => p.GetComponent<ItemDrop>() != null).ToList();
        m_recipes = Prefabs.Recipes(m_items);
        m_StatusEffects = Prefabs.StatusEffects();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
}
