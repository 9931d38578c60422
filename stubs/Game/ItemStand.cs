/*
 * Stand-in for the game's item stand component.
 */
using UnityEngine;

public class ItemStand : MonoBehaviour
{
}
