/*
 * Stand-in for the game's build table: the pieces a build tool (hammer, hoe, cultivator) places.
 */
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}
