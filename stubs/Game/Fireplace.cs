/*
 * Stand-in for the game's fireplace component.
 */
using UnityEngine;

public class Fireplace : MonoBehaviour
{
}
