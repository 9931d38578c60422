/*
 * Stand-in for the game's tombstone component, what a dead player's items are left in.
 */
using UnityEngine;

public class TombStone : MonoBehaviour
{
}
