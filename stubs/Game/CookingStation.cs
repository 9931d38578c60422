/*
 * Stand-in for the game's cooking station component.
 */
using UnityEngine;

public class CookingStation : MonoBehaviour
{
}
