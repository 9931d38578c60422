/*
 * Stand-in for the game's boss stone component: the guardian stone where a boss's trophy is offered.
 */
using UnityEngine;

public class BossStone : MonoBehaviour
{
}
