/*
 * Stand-in for the game's ward component: the faction that owns it (a player's ward is Players).
 */
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public Character.Faction m_ownerFaction;
}
