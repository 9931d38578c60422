/*
 * Stand-in for the game's scene of networked objects: the prefabs by name and hash, and one scene
 * instance (a clone of its prefab with a ZNetView on the ZDO) for each stored object whose prefab
 * is known, made and taken away each frame as the store changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    readonly Dictionary<ZDO, ZNetView> m_instances = new();
    internal static ZDO s_creating;

    void Awake()
    {
        instance = this;
        foreach (var prefab in Prefabs.Make()) AddPrefab(prefab);
    }

    public void AddPrefab(GameObject prefab)
    {
        prefab.SetActive(false);
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.GetValueOrDefault(hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view : null;
    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() is { } zdo)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    void Update() => CreateDestroyObjects();

    /// <summary>Makes an instance for each stored object that has none, and drops those whose object is gone.</summary>
    public void CreateDestroyObjects()
    {
        var zdos = ZDOMan.instance.m_objectsByID;
        foreach (var (zdo, view) in m_instances.ToList())
            if (!zdos.ContainsKey(zdo.m_uid) || !view)
            {
                m_instances.Remove(zdo);
                if (view) Object.Destroy(view.gameObject);
            }
        foreach (var zdo in zdos.Values.ToList())
            if (!m_instances.ContainsKey(zdo) && GetPrefab(zdo.GetPrefab()) is { } prefab) CreateObject(zdo, prefab);
    }

    ZNetView CreateObject(ZDO zdo, GameObject prefab)
    {
        s_creating = zdo;
        var go = new GameObject(prefab.name);
        prefab.CloneInto(go, zdo.GetPosition(), zdo.GetRotation());
        go.SetActive(true);
        s_creating = null;
        var view = go.GetComponent<ZNetView>();
        if (view) m_instances[zdo] = view;
        return view;
    }
}
