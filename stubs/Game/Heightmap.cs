/*
 * Stand-in for the game's terrain heightmap: here only its biomes.
 */
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Mountain = 4, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}
