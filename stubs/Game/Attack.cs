/*
 * Stand-in for the game's attack of an item: its damage multipliers, chain, stamina, and the piece
 * it may put down.
 */
using UnityEngine;

public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_damageMultiplier = 1f;
    public int m_attackChainLevels;
    public float m_lastChainDamageMultiplier = 1f;
    public float m_damageMultiplierByTotalHealthMissing;
    public GameObject m_spawnOnTrigger;
}
