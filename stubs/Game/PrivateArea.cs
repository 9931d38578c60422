/*
 * Stand-in for the game's ward: the faction that owns it (a player's ward is Players), its radius,
 * its creator, enabled flag and list of permitted players ("permitted" the count, "pu_id0"... the
 * ids) kept in its ZDO, the protection it gives while enabled, which CheckInPrivateArea reads for a
 * point, and its owner's switching it on or off for its creator ("ToggleEnabled").
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public Character.Faction m_ownerFaction;
    public float m_radius = 32f;
    static readonly List<PrivateArea> s_allAreas = new();
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        s_allAreas.Add(this);
        m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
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

    void RPC_ToggleEnabled(long uid, long playerID)
    {
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetLong(ZDOVars.s_creator) == playerID) zdo.Set(ZDOVars.s_enabled, !zdo.GetBool(ZDOVars.s_enabled));
    }
}
