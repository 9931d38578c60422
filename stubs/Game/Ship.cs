/*
 * Stand-in for the game's ship component.
 */
using UnityEngine;

public class Ship : MonoBehaviour
{
}
