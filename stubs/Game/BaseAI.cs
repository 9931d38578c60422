/*
 * Stand-in for the game's creature AI component: the creature it is after.
 */
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public Character GetTargetCreature() => null;
}
