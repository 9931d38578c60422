/*
 * Stand-in for the game's building piece health: the damage a player's game routes to a piece
 * (RPC_Damage) takes its health, kept in its ZDO, and a piece at no health is destroyed.
 */
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid()) return;
        float health = GetHealth() - hit.m_damage.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}
