/*
 * Stand-in for the game's zone system: the 64 m zones that sectors follow, the water level, and the
 * ground and lava at a point (from the world generator's map), and the placed locations (the
 * start temple at the world's centre).
 */
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    public bool LocationsGenerated { get; private set; }

    void Awake()
    {
        instance = this;
        m_locationInstances[GetZone(Vector3.zero)] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = "StartTemple" }, m_position = Vector3.zero };
        LocationsGenerated = true;
    }

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances.Values;

    public class ZoneLocation { public string m_prefabName = ""; }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }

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
