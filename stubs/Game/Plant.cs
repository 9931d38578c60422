/*
 * Stand-in for the game's sapling component: the crops it grows into and how far from it they appear.
 */
using UnityEngine;

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_attachDistance;
}
