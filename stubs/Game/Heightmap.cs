/*
 * Stand-in for the game's terrain heightmap: its biomes, the map loaded at a point, and its cultivated ground.
 */
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Mountain = 4, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    static Heightmap s_loaded;

    /// <summary>The heightmap loaded at the point: the stand-in's one map everywhere on the ground (none in the dungeons above 4000 m).</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        if (point.y > 4000f || WorldGenerator.instance == null) return null;
        if (!s_loaded) s_loaded = new GameObject("Heightmap").AddComponent<Heightmap>();
        return s_loaded;
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance.GetBiome(point);

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => WorldGenerator.instance.GetBiome(point);

    /// <summary>The stand-in's ground is never cultivated.</summary>
    public bool IsCultivated(Vector3 point) => false;
}
