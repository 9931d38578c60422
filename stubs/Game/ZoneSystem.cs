/*
 * Stand-in for the game's zone system: the 64 m zones that sectors follow, the water level, and the
 * ground and lava at a point (from the world generator's map).
 */
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }

    /// <summary>The ashlands' ground above the water is lava.</summary>
    public bool IsLava(Vector3 p) => WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.AshLands && WorldGenerator.instance.GetHeight(p.x, p.z) > m_waterLevel;

    public static Vector3 GetZonePos(Vector2s id) => new(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
}
