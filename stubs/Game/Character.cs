/*
 * Stand-in for the game's Character, a living thing: its name token, level and boss flag, its
 * health in its ZDO, and damage. Damage sends the hit to the character's owner as the routed
 * RPC_Damage; the owner's ApplyDamage takes the health off and marks the character dead at zero. The
 * owner's next frame destroys a dead one, leaving the catalogue's prefab name + "_ragdoll" where it
 * fell when there is one. Its factions.
 */
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, Dverger }

    public string m_name = "";
    public Faction m_faction;
    public float m_health = 10f;
    public bool m_boss;
    public ZNetView m_nview;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public bool IsPlayer() => this is Player;

    /// <summary>Inside a dungeon: the game puts dungeons' interiors high above the world, from 4000 m up.</summary>
    public static bool InInterior(Vector3 point) => point.y > 4000f;
    public bool IsBoss() => m_boss;
    public int GetLevel() => m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public bool IsDead() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead);

    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_Damage", hit);
    }

    void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview.IsOwner() && !IsDead()) ApplyDamage(hit);
    }

    public void ApplyDamage(HitData hit)
    {
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health <= 0f) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
    }

    void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !IsDead()) return;
        var ragdoll = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject) + "_ragdoll");
        if (ragdoll) ZDOMan.instance.CreateNewZDO(m_nview.GetZDO().GetPosition(), ragdoll.name.GetStableHashCode());
        ZNetScene.instance.Destroy(gameObject);
    }

}
