/*
 * Stand-in for the game's ward: the faction that owns it (a player's ward is Players), its radius,
 * its enabled flag and list of permitted players ("permitted" the count, "pu_id0"... the ids) kept
 * in its ZDO, and the protection it gives while enabled, which CheckInPrivateArea reads for a point.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public Character.Faction m_ownerFaction;
    public float m_radius = 32f;
    static readonly List<PrivateArea> s_allAreas = new();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() != null) s_allAreas.Add(this);
    }

    void OnDestroy() => s_allAreas.Remove(this);

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public bool IsInside(Vector3 point, float radius)
    {
        var at = transform.position;
        return new Vector2(point.x - at.x, point.z - at.z).magnitude < m_radius + radius;
    }

    /// <summary>True when the point is inside an enabled ward, where only its permitted players may build or break.</summary>
    public static bool CheckInPrivateArea(Vector3 point, bool flash = false) => s_allAreas.Any(a => a && a.IsEnabled() && a.IsInside(point, 0f));
}
