/*
 * Stand-in for the game's cart component.
 */
using UnityEngine;

public class Vagon : MonoBehaviour
{
}
