/*
 * Stand-in for the game's smelter component.
 */
using UnityEngine;

public class Smelter : MonoBehaviour
{
}
