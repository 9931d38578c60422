/*
 * Stand-in for the game's HitData, one blow: its damage by type, where it landed, who dealt it and
 * what kind of hit it is, the skill and item level behind it. Serialize / Deserialize carry it
 * through a ZPackage, as routed RPCs send it.
 */
using System.Linq;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, PlayerHit, Impact, Burning }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        /// <summary>Adds other times count to every type.</summary>
        public void Add(DamageTypes other, int count = 1)
        {
            m_damage += other.m_damage * count; m_blunt += other.m_blunt * count; m_slash += other.m_slash * count; m_pierce += other.m_pierce * count;
            m_chop += other.m_chop * count; m_pickaxe += other.m_pickaxe * count; m_fire += other.m_fire * count; m_frost += other.m_frost * count;
            m_lightning += other.m_lightning * count; m_poison += other.m_poison * count; m_spirit += other.m_spirit * count;
        }

        /// <summary>Spreads the amount over the types the blow already deals (over blunt, slash and pierce when it deals none).</summary>
        public void IncreaseEqually(float amount, bool seperateUtilityDamage = false)
        {
            var types = new[] { m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit };
            int n = types.Count(v => v > 0f);
            if (n == 0) { m_blunt += amount / 3f; m_slash += amount / 3f; m_pierce += amount / 3f; return; }
            float share = amount / n;
            if (m_blunt > 0f) m_blunt += share; if (m_slash > 0f) m_slash += share; if (m_pierce > 0f) m_pierce += share; if (m_fire > 0f) m_fire += share;
            if (m_frost > 0f) m_frost += share; if (m_lightning > 0f) m_lightning += share; if (m_poison > 0f) m_poison += share; if (m_spirit > 0f) m_spirit += share;
        }

        /// <summary>Raises each type by its fraction in percent (0.1: 10% more).</summary>
        public void Modify(DamageTypes percent)
        {
            m_damage *= 1f + percent.m_damage; m_blunt *= 1f + percent.m_blunt; m_slash *= 1f + percent.m_slash; m_pierce *= 1f + percent.m_pierce;
            m_chop *= 1f + percent.m_chop; m_pickaxe *= 1f + percent.m_pickaxe; m_fire *= 1f + percent.m_fire; m_frost *= 1f + percent.m_frost;
            m_lightning *= 1f + percent.m_lightning; m_poison *= 1f + percent.m_poison; m_spirit *= 1f + percent.m_spirit;
        }

        /// <summary>What is left of a damage after armour: the damage less the armour, and never below a quarter of it.</summary>
        public static float ApplyArmor(float damage, float armor) => Mathf.Max(damage * 0.25f, damage - armor);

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
    public float m_skillRaiseAmount = 1f;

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
        pkg.Write(m_skillRaiseAmount);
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
        m_skillRaiseAmount = pkg.ReadSingle();
    }
}
