/*
 * Stand-in for the game's build piece component: what a player's build tool places, and its build
 * rules (the biomes it is limited to, dungeons, cultivated ground).
 */
using UnityEngine;

public class Piece : MonoBehaviour
{
    public Heightmap.Biome m_onlyInBiome = Heightmap.Biome.None;
    public bool m_allowedInDungeons;
    public bool m_cultivatedGroundOnly;
}
