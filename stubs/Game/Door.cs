/*
 * Stand-in for the game's door component (whether opening it checks the wards).
 */
using UnityEngine;

public class Door : MonoBehaviour
{
    public bool m_checkGuardStone = true;
}
