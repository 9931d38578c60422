/*
 * Stand-in for the game's MineRock5, a large rock of several hit areas: its owner applies a hit's
 * pickaxe damage to the struck area's health in its ZDO (routed as "RPC_Damage") and takes the rock
 * away once every area is at 0, logging each hit it takes.
 */
using System.Linq;
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public float m_health = 80f;
    public int m_areas = 5;
    public ZNetView m_nview;

    static int Health(int area) => ("health" + area).GetStableHashCode();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<HitData, int>("RPC_Damage", RPC_Damage);
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hitAreaIndex < 0 || hitAreaIndex >= m_areas) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(Health(hitAreaIndex), zdo.GetFloat(Health(hitAreaIndex), m_health) - hit.m_damage.m_pickaxe);
        ZLog.Log($"{name} {zdo.m_uid} takes {hit.m_damage.m_pickaxe} damage on the server: area {hitAreaIndex} has {zdo.GetFloat(Health(hitAreaIndex))} left");
        if (Enumerable.Range(0, m_areas).All(i => zdo.GetFloat(Health(i), m_health) <= 0f)) ZNetScene.instance.Destroy(gameObject);
    }
}
