/*
 * Stand-in for the game's tameable component of animals.
 */
using UnityEngine;

public class Tameable : MonoBehaviour
{
}
