/*
 * Stand-in for the game's sap collector component.
 */
using UnityEngine;

public class SapCollector : MonoBehaviour
{
}
