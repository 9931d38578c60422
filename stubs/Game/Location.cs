/*
 * Stand-in for the game's location component: a placed location may forbid building within its
 * radius (the start temple does).
 */
using UnityEngine;

public class Location : MonoBehaviour
{
    /// <summary>Inside a placed location whose catalogue entry forbids building within its radius.</summary>
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (var l in ZoneSystem.instance.GetLocationList())
            if (l.m_location.m_noBuild && new Vector2(l.m_position.x - point.x, l.m_position.z - point.z).magnitude < l.m_location.m_exteriorRadius) return true;
        return false;
    }
}
