/*
 * Stand-in for the game's HitData, one blow: its damage by type, where it landed, who dealt it and
 * what kind of hit it is, the skill and item level behind it. Serialize / Deserialize carry it
 * through a ZPackage, as routed RPCs send it.
 */
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, PlayerHit, Impact, Burning }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>The damage a living thing takes: every type but chopping and mining.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker = ZDOID.None;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public short m_itemLevel;
    public bool m_ranged;
    public float m_backstabBonus = 1f;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();

    /// <summary>The attacker's scene instance, when its object is here and has one.</summary>
    public Character GetAttacker()
    {
        var zdo = ZDOMan.instance?.GetZDO(m_attacker);
        var view = zdo == null || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo);
        return view ? view.GetComponent<Character>() : null;
    }

    public void Serialize(ZPackage pkg)
    {
        var d = m_damage;
        foreach (var v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(v);
        pkg.Write(m_point);
        pkg.Write(m_attacker);
        pkg.Write((int)m_hitType);
        pkg.Write((int)m_skill);
        pkg.Write(m_skillLevel);
        pkg.Write(m_itemLevel);
        pkg.Write(m_ranged);
        pkg.Write(m_backstabBonus);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(),
            m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(),
            m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle(),
        };
        m_point = pkg.ReadVector3();
        m_attacker = pkg.ReadZDOID();
        m_hitType = (HitType)pkg.ReadInt();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_skillLevel = pkg.ReadSingle();
        m_itemLevel = pkg.ReadShort();
        m_ranged = pkg.ReadBool();
        m_backstabBonus = pkg.ReadSingle();
    }
}
