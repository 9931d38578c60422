/*
 * Stand-in for the game's status effect that changes stats: damage, armour and skill levels.
 */
public class SE_Stats : StatusEffect
{
    public float m_damageModifier = 1f;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public float m_addArmor, m_armorMultiplier;
    public Skills.SkillType m_skillLevel, m_skillLevel2;
    public float m_skillLevelModifier, m_skillLevelModifier2;
}
