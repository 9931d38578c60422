/*
 * Stand-in for the game's armour stand component.
 */
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
}
