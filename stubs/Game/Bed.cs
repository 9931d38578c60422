/*
 * Stand-in for the game's bed component.
 */
using UnityEngine;

public class Bed : MonoBehaviour
{
}
