/*
 * Stand-in for the game's zone system: the 64 m zones that sectors follow, the water level, the
 * ground and lava at a point (from the world generator's map), the locations (the start temple at
 * the world's centre, a camp, a dungeon entrance) placed in the world, one per zone, saved with the
 * world and loaded back, and the world's global keys. The stand-in places a catalogue location on
 * demand (PlaceLocation), making its objects on the ground there.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
        /// <summary>The stand-in's: the prefabs the location is made of, by their offset from its centre.</summary>
        public List<(string prefab, Vector3 offset)> m_objects = new();
        public bool m_unique, m_iconPlaced, m_iconAlways;
        /// <summary>Nothing may be built within its exterior radius.</summary>
        public bool m_noBuild;
        public float m_exteriorRadius;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    public bool LocationsGenerated { get; private set; }
    readonly HashSet<string> m_globalKeys = new();

    void Awake()
    {
        instance = this;
        Physics.s_terrain = (x, z) => GetGroundHeight(new Vector3(x, 0f, z));
        m_locationInstances[GetZone(Vector3.zero)] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = "StartTemple", m_noBuild = true, m_exteriorRadius = 20f }, m_position = Vector3.zero, m_placed = true };
        LocationsGenerated = true;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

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

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances.Values;

    /// <summary>Writes the placed locations into the world save: their count, then each one's name and position.</summary>
    public void SaveAsync(BinaryWriter writer)
    {
        writer.Write(m_locationInstances.Count);
        foreach (var instance in m_locationInstances.Values)
        {
            writer.Write(instance.m_location?.m_prefabName ?? "");
            writer.Write(instance.m_position.x); writer.Write(instance.m_position.y); writer.Write(instance.m_position.z);
        }
    }

    /// <summary>Reads the placed locations back from the world save; those the catalogue does not have (the start temple, made at every start) are left as they are.</summary>
    public void Load(BinaryReader reader)
    {
        for (int n = reader.ReadInt32(); n > 0; n--)
        {
            string name = reader.ReadString();
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (Prefabs.Locations().Find(l => l.m_prefabName == name) is { } location)
                m_locationInstances[GetZone(position)] = new LocationInstance { m_location = location, m_position = position, m_placed = true };
        }
    }

    public List<string> GetGlobalKeys() => m_globalKeys.ToList();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());

    /// <summary>The stand-in's: registers the catalogue's location at the point (on the ground) and makes its objects, owned by the server; a location's wards stand switched on.</summary>
    public Vector3 PlaceLocation(string name, Vector3 point)
    {
        var location = Prefabs.Locations().Find(l => l.m_prefabName == name);
        point.y = GetGroundHeight(point);
        m_locationInstances[GetZone(point)] = new LocationInstance { m_location = location, m_position = point, m_placed = true };
        foreach (var (prefab, offset) in location.m_objects)
        {
            var at = point + offset;
            at.y = GetGroundHeight(at);
            var zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            if (ZNetScene.instance.GetPrefab(prefab).GetComponent<PrivateArea>()) zdo.Set(ZDOVars.s_enabled, true);
        }
        return point;
    }
}
