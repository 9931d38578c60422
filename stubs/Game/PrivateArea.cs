/*
 * Stand-in for the game's ward component: the faction that owns it (a player's ward is Players) and
 * its radius. Its creator, list ("permitted" and "pu_id0", ...) and enabled flag are in its ZDO;
 * its owner switches it on or off for its creator ("ToggleEnabled").
 */
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public Character.Faction m_ownerFaction;
    public float m_radius = 10f;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
    }

    void RPC_ToggleEnabled(long uid, long playerID)
    {
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetLong(ZDOVars.s_creator) == playerID) zdo.Set(ZDOVars.s_enabled, !zdo.GetBool(ZDOVars.s_enabled));
    }
}
