/*
 * Stand-in for the game's cart component: its owner hands the cart to a player's game that asks to
 * take it ("RPC_RequestOwn").
 */
using UnityEngine;

public class Vagon : MonoBehaviour
{
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
    }

    void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(sender);
    }
}
