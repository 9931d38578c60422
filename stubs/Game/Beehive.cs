/*
 * Stand-in for the game's beehive component.
 */
using UnityEngine;

public class Beehive : MonoBehaviour
{
}
