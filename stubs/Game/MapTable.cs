/*
 * Stand-in for the game's map table component.
 */
using UnityEngine;

public class MapTable : MonoBehaviour
{
}
