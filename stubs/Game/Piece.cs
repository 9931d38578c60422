/*
 * Stand-in for the game's build piece component: what a player's build tool places.
 */
using UnityEngine;

public class Piece : MonoBehaviour
{
}
