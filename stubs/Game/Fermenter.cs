/*
 * Stand-in for the game's fermenter component.
 */
using UnityEngine;

public class Fermenter : MonoBehaviour
{
}
