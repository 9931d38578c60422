/*
 * The stand-in's catalogue of prefabs: each prefab that the project's code names, and the few
 * ordinary ones the runs need, with the components and fields the code reads.
 */
using System.Collections.Generic;
using UnityEngine;

public static class Prefabs
{
    public static List<GameObject> Make() => new()
    {
        Make("Player"),
    };

    static GameObject Make(string name, System.Action<GameObject> setUp = null)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        setUp?.Invoke(go);
        return go;
    }
}
