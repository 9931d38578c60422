/*
 * Stand-in for the game's world generator: a plain, fixed map. Ground is 40 m high at x >= 0 and
 * slopes down west of it to a sea floor of 10 m from x <= -300 (the water surface is at 30 m);
 * mountains (100 m higher) lie at z >= 2000, the deep north at z >= 6000, the ashlands at z <= -6000.
 */
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public static void Initialize(World world) => instance = new WorldGenerator();

    public float GetHeight(float wx, float wz) => 40f + Mathf.Clamp(wx, -300f, 0f) / 10f + (wz >= 2000f && wz < 6000f ? 100f : 0f);

    public Heightmap.Biome GetBiome(float wx, float wz, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => GetBiome(new Vector3(wx, 0f, wz));

    public Heightmap.Biome GetBiome(Vector3 point) =>
        point.z <= -6000f ? Heightmap.Biome.AshLands
        : point.z >= 6000f ? Heightmap.Biome.DeepNorth
        : GetHeight(point.x, point.z) < ZoneSystem.instance.m_waterLevel ? Heightmap.Biome.Ocean
        : point.z >= 2000f ? Heightmap.Biome.Mountain
        : Heightmap.Biome.Meadows;
}
