/*
 * Stand-in for the game's Container, a chest: whether opening it checks the wards, and its owner's
 * answer to a request to open it ("RPC_RequestOpen", answered with "RPC_OpenResponse").
 */
using UnityEngine;

public class Container : MonoBehaviour
{
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
    }

    void RPC_RequestOpen(long uid, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }
}
