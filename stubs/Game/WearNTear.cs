/*
 * Stand-in for the game's WearNTear, a build piece's health: its owner takes a hit's damage off the
 * health in its ZDO (routed as "RPC_Damage") and destroys the piece at 0; "RPC_Remove" is a player's
 * taking it down, done by its owner; "RPC_HealthChanged" tells players' games of a new health (nothing
 * on the server).
 */
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Remove", RPC_Remove);
        m_nview.Register<float>("RPC_HealthChanged", (uid, health) => { });
    }

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float health = GetHealth() - hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        ZLog.Log($"{name} {m_nview.GetZDO().m_uid} takes a hit on the server: {health} left");
        if (health <= 0f) Destroy(hit);
    }

    public void RPC_Remove(long sender)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZLog.Log($"{name} {m_nview.GetZDO().m_uid} is taken down on the server");
        Destroy();
    }

    public void Destroy(HitData hitData = null, bool blockDrop = false) => ZNetScene.instance.Destroy(gameObject);
}
