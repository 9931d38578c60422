/*
 * Stand-in for the game's pickable component (a crop or anything picked by hand).
 */
using UnityEngine;

public class Pickable : MonoBehaviour
{
}
