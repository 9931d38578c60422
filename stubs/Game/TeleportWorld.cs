/*
 * Stand-in for the game's portal component.
 */
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
}
