/*
 * Stand-in for the game's ward component: the faction that owns it (a player's ward is Players) and
 * its radius. Its list of permitted players is in its ZDO ("permitted" the count, "pu_id0"... the ids).
 */
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public Character.Faction m_ownerFaction;
    public float m_radius = 32f;
}
