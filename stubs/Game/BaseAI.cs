/*
 * Stand-in for the game's creature mind: whether it is aggravated (kept in its ZDO), set by the
 * call a player's game routes to it (RPC_SetAggravated, with the reason as a number), and the
 * creature it is after.
 */
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<bool, int>("SetAggravated", RPC_SetAggravated);
    }


    void RPC_SetAggravated(long sender, bool aggro, int reason)
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_aggravated, aggro);
    }

    public Character GetTargetCreature() => null;
}
