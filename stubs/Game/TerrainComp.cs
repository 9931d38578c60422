/*
 * Stand-in for the game's terrain compiler component, which holds a zone's ground changes.
 */
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
}
