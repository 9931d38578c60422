/*
 * Stand-in for the game's small helpers.
 */
using UnityEngine;

public static class Utils
{
    /// <summary>The prefab's name of a scene instance: its name without the "(Clone)" that copies carry.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name[..clone] : name;
    }
}
