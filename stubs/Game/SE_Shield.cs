/*
 * Stand-in for the game's protection shield effect: the damage it absorbs.
 */
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage, m_absorbDamagePerSkillLevel, m_absorbDamageWorldLevel;
}
