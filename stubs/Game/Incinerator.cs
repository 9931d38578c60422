/*
 * Stand-in for the game's incinerator component.
 */
using UnityEngine;

public class Incinerator : MonoBehaviour
{
}
