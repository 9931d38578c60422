/*
 * Stand-in for the game's catapult component.
 */
using UnityEngine;

public class Catapult : MonoBehaviour
{
}
