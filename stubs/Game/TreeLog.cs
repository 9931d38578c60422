/*
 * Stand-in for the game's TreeLog, a felled log: its owner applies a hit's chop damage to the
 * health in its ZDO (routed as "RPC_Damage") and takes the log away at 0, logging each hit it
 * takes.
 */
using UnityEngine;

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_chop;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        ZLog.Log($"{name} {m_nview.GetZDO().m_uid} takes {hit.m_damage.m_chop} damage on the server: {health} left");
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}
