/*
 * Stand-in for the game's crafting station component.
 */
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
}
