/*
 * Stand-in for the game's portal component: its name (tag) in its ZDO, set by its owner when a
 * routed RPC_SetTag reaches it.
 */
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_SetTag", RPC_SetTag);
    }

    public void RPC_SetTag(long sender, string tag)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
    }
}
