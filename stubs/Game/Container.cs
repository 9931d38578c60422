/*
 * Stand-in for the game's container (a chest): its size, whether opening it checks the wards, and
 * its owner's answer to the open request that a player's game routes to it ("RPC_RequestOpen"):
 * the chest is handed to the asking player (who becomes its owner) unless it is in use; the answer
 * goes back as RPC_OpenResponse (which a player's game handles; the server's does nothing). Its
 * items are kept in its ZDO (ZDOVars.s_items), written as an Inventory saves them.
 */
using UnityEngine;

public class Container : MonoBehaviour
{
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", (uid, granted) => { });
    }

    void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        bool free = zdo.GetInt(ZDOVars.s_inUse) == 0;
        if (free) zdo.SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", free);
    }
}
